/* Stand-in for Windows' kernel32.dll on Linux: only AttachConsole, which Cmd_OTA_Tools calls before
 * anything else. On Linux the process already writes to its parent's terminal, so it reports success. */
int AttachConsole(unsigned int dwProcessId)
{
    (void)dwProcessId;
    return 1;
}
