/* Stand-in for the native key validator KeyValidator.dll, which this machine cannot have. Like a
   licence server's stand-in, it refuses every key: Validate returns false, always. The build
   compiles it with gcc into a shared library named KeyValidator.dll. */
int Validate(const char *key)
{
    (void)key;
    return 0;
}
