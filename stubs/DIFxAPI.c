/*
 * Stand-in for Windows' DIFxAPI.dll, built as libDIFxAPI.so beside difxAppForms.exe so that
 * Mono finds it for DllImport("DIFxAPI.dll"). The driver store belongs to Windows and is not
 * rebuilt: DriverPackagePreinstall only checks that the INF can be read and that its [Version]
 * section names a Windows signature, and reports that through the log callback. Nothing is
 * copied or installed. Mono passes the LPTStr strings as UTF-8 char *.
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

#define DIFXAPI_SUCCESS 0
#define DIFXAPI_INFO 1
#define DIFXAPI_ERROR 3

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_DATA 13

typedef void (*DIFLOGCALLBACK)(int EventType, int ErrorCode, const char *EventDescription, void *CallbackContext);

static DIFLOGCALLBACK logCallback;
static void *logContext;

int SetDifxLogCallback(DIFLOGCALLBACK LogCallback, void *CallbackContext)
{
    logCallback = LogCallback;
    logContext = CallbackContext;
    return 0;
} // SetDifxLogCallback

static void Report(int EventType, int ErrorCode, const char *format, const char *path, int flags)
{
    char description[4096];

    if (logCallback == NULL)
    {
        return;
    }
    snprintf(description, sizeof description, format, path, flags);
    logCallback(EventType, ErrorCode, description, logContext);
} // Report

static char *Trim(char *text)
{
    char *end;

    while (isspace((unsigned char)*text))
    {
        text++;
    }
    end = text + strlen(text);
    while (end > text && isspace((unsigned char)end[-1]))
    {
        *--end = '\0';
    }
    return text;
} // Trim

/* Looks for Signature = "$Windows NT$" or "$Chicago$" in the [Version] section. */
static int HasWindowsSignature(FILE *inf)
{
    char line[4096];
    int inVersion = 0;

    while (fgets(line, sizeof line, inf) != NULL)
    {
        char *comment = strchr(line, ';');
        char *text, *equals, *value;
        size_t length;

        if (comment != NULL)
        {
            *comment = '\0';
        }
        text = Trim(line);
        if (*text == '[')
        {
            char *close = strchr(text, ']');

            if (close != NULL)
            {
                *close = '\0';
            }
            inVersion = strcasecmp(Trim(text + 1), "Version") == 0;
            continue;
        }
        equals = strchr(text, '=');
        if (!inVersion || equals == NULL)
        {
            continue;
        }
        *equals = '\0';
        if (strcasecmp(Trim(text), "Signature") != 0)
        {
            continue;
        }
        value = Trim(equals + 1);
        length = strlen(value);
        if (length >= 2 && value[0] == '"' && value[length - 1] == '"')
        {
            value[length - 1] = '\0';
            value++;
        }
        if (strcasecmp(value, "$Windows NT$") == 0 || strcasecmp(value, "$Chicago$") == 0)
        {
            return 1;
        }
    } // while (fgets(line, sizeof line, inf) != NULL)
    return 0;
} // HasWindowsSignature

int DriverPackagePreinstall(const char *DriverPackageInfPath, int Flags)
{
    FILE *inf;
    int hasSignature;

    Report(DIFXAPI_INFO, ERROR_SUCCESS, "Preinstalling driver package %s with flags 0x%X", DriverPackageInfPath, Flags);
    inf = fopen(DriverPackageInfPath, "r");
    if (inf == NULL)
    {
        Report(DIFXAPI_ERROR, ERROR_FILE_NOT_FOUND, "Cannot open driver package %s", DriverPackageInfPath, Flags);
        return ERROR_FILE_NOT_FOUND;
    }
    hasSignature = HasWindowsSignature(inf);
    fclose(inf);
    if (!hasSignature)
    {
        Report(DIFXAPI_ERROR, ERROR_INVALID_DATA, "%s has no [Version] Signature of $Windows NT$ or $Chicago$", DriverPackageInfPath, Flags);
        return ERROR_INVALID_DATA;
    }
    Report(DIFXAPI_SUCCESS, ERROR_SUCCESS, "Driver package %s preinstalled", DriverPackageInfPath, Flags);
    return ERROR_SUCCESS;
} // DriverPackagePreinstall
