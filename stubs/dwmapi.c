/* Stand-in for Windows' dwmapi.dll, so that Mono on Linux can create the program's windows.
   DwmSetWindowAttribute sets nothing and returns E_NOTIMPL, which RoundedUi.Window ignores.
   Built into libdwmapi.so, which Mono loads for dwmapi.dll. */
int DwmSetWindowAttribute(void *window, int attribute, const void *value, int size)
{
    (void)window; (void)attribute; (void)value; (void)size;
    return (int)0x80004001;
}
