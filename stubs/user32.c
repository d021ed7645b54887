/* Stand-in for Windows' user32.dll, so that Program.Main's ShowWindow call runs on Linux under Mono.
   There is no console window to hide here: ShowWindow hides nothing and returns 0. */
int ShowWindow(void *hWnd, int nCmdShow)
{
    return 0;
}
