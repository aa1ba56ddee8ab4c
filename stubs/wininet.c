/* Stand-in for InternetSetOption of Windows' wininet.dll, the one function Redirect.exe imports.
 * Built into libwininet.so, which Mono loads for DllImport("wininet.dll").
 * INTERNET_OPTION_PER_CONNECTION_OPTION (75) writes the options it is given, one a line (a number for
 * INTERNET_PER_CONN_FLAGS, else the string or an empty line), to ~/.wininet-proxy-settings, which stands
 * for the system proxy settings. Where that file cannot be written it returns FALSE with errno set,
 * which Mono hands to Marshal.GetLastWin32Error. Other options, such as 37 and 39, succeed. */
#include <stdio.h>
#include <stdlib.h>

#define INTERNET_OPTION_PER_CONNECTION_OPTION 75
#define INTERNET_PER_CONN_FLAGS 1

typedef struct
{
    unsigned int dwOption;
    union { unsigned int dwValue; char *pszValue; struct { unsigned int low, high; } ftValue; } Value;
} INTERNET_PER_CONN_OPTION;

typedef struct
{
    unsigned int dwSize;
    char *pszConnection;
    unsigned int dwOptionCount;
    unsigned int dwOptionError;
    INTERNET_PER_CONN_OPTION *pOptions;
} INTERNET_PER_CONN_OPTION_LIST;

int InternetSetOption(void *internet, unsigned int option, void *buffer, unsigned int length)
{
    if (option != INTERNET_OPTION_PER_CONNECTION_OPTION) return 1;
    INTERNET_PER_CONN_OPTION_LIST *list = buffer;
    char path[4096];
    snprintf(path, sizeof path, "%s/.wininet-proxy-settings", getenv("HOME"));
    FILE *file = fopen(path, "w");
    if (!file) return 0;
    for (unsigned int i = 0; i < list->dwOptionCount; i++)
    {
        INTERNET_PER_CONN_OPTION *o = &list->pOptions[i];
        if (o->dwOption == INTERNET_PER_CONN_FLAGS) fprintf(file, "%u\n", o->Value.dwValue);
        else fprintf(file, "%s\n", o->Value.pszValue ? o->Value.pszValue : "");
    }
    return fclose(file) == 0;
}
