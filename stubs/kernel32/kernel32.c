/*
 * Stand-in for kernel32.dll's AttachConsole for the NorvaNex program under Mono on Linux.
 * A Linux process already has its parent's terminal, so attaching always succeeds.
 */
int AttachConsole(int pid)
{
    (void)pid;
    return 1;
}
