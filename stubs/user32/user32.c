/* Stand-in for Windows' user32.dll on Linux, built by the bridge's project as libuser32.dll.so.
 * There is no foreground lock to hand over here, so the call only reports success. */
int AllowSetForegroundWindow(int processId)
{
    (void)processId;
    return 1;
}
