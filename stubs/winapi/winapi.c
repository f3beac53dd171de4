/* Stand-in for the Windows DLL entry points that the add-in's forms P/Invoke
 * (dwmapi DwmSetWindowAttribute, user32 HideCaret, ole32 CoRegisterMessageFilter).
 * Mapped by the Mono dllmap in src/FenlaLor.dll.config. There is no DWM, caret or COM
 * message loop here: each call reports success and changes nothing. */

int DwmSetWindowAttribute(void *hwnd, int attr, const void *value, int size)
{
    (void)hwnd; (void)attr; (void)value; (void)size;
    return 0; /* S_OK */
}

int HideCaret(void *hwnd)
{
    (void)hwnd;
    return 1; /* TRUE */
}

int CoRegisterMessageFilter(void *newFilter, void **oldFilter)
{
    (void)newFilter;
    if (oldFilter) *oldFilter = 0;
    return 0; /* S_OK, no previous filter */
}
