/* Stand-in for Windows' shell32 SHGetSpecialFolderPath, so that PC-FAX Rx's
   IniFileOperator runs under Mono. Not Windows' code: written from its one call.
   Only CSIDL_COMMON_DOCUMENTS, which Windows keeps at %PUBLIC%\Documents: here
   $PUBLIC/Documents, written as ANSI (UTF-8) into a MAX_PATH buffer. */
#include <stdio.h>
#include <stdlib.h>

#define CSIDL_COMMON_DOCUMENTS 0x2e
#define MAX_PATH 260

int SHGetSpecialFolderPath(void *owner, char *path, int csidl, int create)
{
  const char *public = getenv("PUBLIC");
  if (csidl != CSIDL_COMMON_DOCUMENTS || !public)
    return 0;
  return snprintf(path, MAX_PATH, "%s/Documents", public) < MAX_PATH;
}
