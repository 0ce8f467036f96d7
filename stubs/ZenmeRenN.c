/* Stand-in for the native logging library ZenmeRenN.dll, which can't be had.
 * Built with gcc into libZenmeRenN.so, which Mono loads for DllImport("ZenmeRenN.dll").
 * InitLogFile opens (creates or appends) "<loggername>.log" in the current directory;
 * Log appends one line "level<TAB>loggername<TAB>message" and flushes it at once. */
#include <stdio.h>
#include <string.h>

static FILE *logFile;
static char logName[4096];

int InitLogFile(const char *loggername)
{
    if (logFile != NULL)
        fclose(logFile);
    snprintf(logName, sizeof logName, "%s.log", loggername);
    logFile = fopen(logName, "a");
    return logFile != NULL ? 0 : -1;
}

int Log(const char *loglevel, const char *loggername, const char *message)
{
    if (logFile == NULL && InitLogFile(loggername) != 0)
        return -1;
    if (fprintf(logFile, "%s\t%s\t%s\n", loglevel, loggername, message) < 0)
        return -1;
    return fflush(logFile) == 0 ? 0 : -1;
}
