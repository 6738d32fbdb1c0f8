/* Stand-in for the two calls of Windows' User32.dll that the plug-in makes, built as libUser32.so
 * for Mono. Not the real User32: there are no other windows to post to, so a post is printed. */
#include <stdio.h>
#include <string.h>

#define FIRST_MESSAGE 0xC000u
#define MAX_MESSAGES 256

static char names[MAX_MESSAGES][256];
static unsigned int count;

/* The same string always gets the same id, counted up from 0xC000; 0 when no id is left. */
unsigned int RegisterWindowMessage(const char *name)
{
    unsigned int i;
    for (i = 0; i < count; i++)
        if (strcmp(names[i], name) == 0)
            return FIRST_MESSAGE + i;
    if (count == MAX_MESSAGES || strlen(name) >= sizeof names[0])
        return 0;
    strcpy(names[count], name);
    return FIRST_MESSAGE + count++;
}

int PostMessage(void *window, unsigned int message, void *wParam, void *lParam)
{
    printf("PostMessage window=0x%lx message=0x%x wParam=0x%lx lParam=0x%lx\n",
           (unsigned long)window, message, (unsigned long)wParam, (unsigned long)lParam);
    fflush(stdout);
    return 1;
}
