/* Stand-in for the CAD drawing program's native library (accore.dll): its command call acedCommandS, which add-ins
   reach by P/Invoke. Built as libaccore.so beside the stand-in's program (AcCoreMgd.exe), which loads it first and
   sets the handler (its command line); the library keeps its soname, so an add-in's later look-up of "accore.dll"
   finds this loaded copy. Strings come as UTF-16, as the add-ins declare them (CharSet.Unicode). */

typedef int (*command_handler)(int type1, const unsigned short *str1, int type2, const unsigned short *str2, int end);

static command_handler handler;

void acad_SetCommandHandler(command_handler h)
{
    handler = h;
}

/* RTERROR (-5001) while no program has set its handler */
int acedCommandS(int type1, const unsigned short *str1, int type2, const unsigned short *str2, int end)
{
    return handler ? handler(type1, str1, type2, str2, end) : -5001;
}
