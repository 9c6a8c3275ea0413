/* Stand-in for the one Windows user32 call the launcher makes, ShowScrollBar (FrostRailItems), for
 * running under Mono on Linux: there Windows Forms draws its own scroll bars and has no native ones
 * to show or hide, so the call leaves them as they are and reports success. Mono resolves
 * DllImport("user32.dll") to libuser32.dll.so beside the exe; on Windows the real user32 is used.
 * Build: gcc -shared -fPIC -o <launcher folder>/libuser32.dll.so stubs/user32.c */
int ShowScrollBar(void *window, int bar, int show)
{
    (void)window; (void)bar; (void)show;
    return 1;
}
