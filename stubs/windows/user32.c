/* A stand-in for the user32.dll functions that Espresso.Core's tested paths call, for the tests on Linux
   only: .NET loads user32.dll.so for DllImport("user32.dll"). Not Windows: there is no desktop here, so
   no window is ever in front. */
void *GetForegroundWindow(void)
{
    return 0;
}
