/* Stand-in for user32's ShowWindow, which SellaLia.Main calls to hide the console window
 * before the window opens. There is no console window to hide here: like user32 for a
 * window it does not know, it answers 0 (the window was not visible before). */
int ShowWindow(void *hWnd, int nCmdShow)
{
    (void)hWnd;
    (void)nCmdShow;
    return 0;
}
