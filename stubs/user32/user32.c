/* Stand-in for Windows' user32.dll under Mono (app.config maps it here): WindowBar's drag calls ReleaseCapture and
   SendMessage(WM_NCLBUTTONDOWN, HTCAPTION), which only Windows carries out; here they do nothing, so a click on the
   title bar no longer stops the launcher and its double-click reaches ToggleMaximize. */
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, int message, void *wParam, void *lParam) { return 0; }
