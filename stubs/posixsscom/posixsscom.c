/*
 * Stand-in for the POSIX subsystem's library posixsscom.dll, built as libposixsscom.so (Mono finds
 * it under the name posixsscom.dll). The subsystem does not run here: its notifications are read
 * from the named pipe whose path is in PSXSS_PIPE, one a line,
 * "command native_pid posix_pid native_ppid posix_ppid", and a process that runs on this machine
 * is taken as a POSIX process whose POSIX pid is its native pid.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <semaphore.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define NEW_ATTACH 0
#define FORK_DBG 2
#define PURE_POSIX 1
#define PURE_WINDOWS 2
#define MIXED_MODE 3

typedef struct
{
    int command, nat_pid, psx_pid, nat_ppid, psx_ppid;
} NotifyInfo_t;

static sem_t reader;                    /* one reader of the pipe at a time */
static int pipe_fd = -1;
static char pending[4096];              /* bytes read from the pipe and not yet handed out */
static size_t pending_len;

static pthread_mutex_t handed_back_lock = PTHREAD_MUTEX_INITIALIZER;
static NotifyInfo_t handed_back[64];    /* processes handed back by RequestToPSXSS */
static int handed_back_count;

__attribute__((constructor)) static void init(void)
{
    sem_init(&reader, 0, 1);
}

static int take_handed_back(NotifyInfo_t *info)
{
    int found = 0;
    pthread_mutex_lock(&handed_back_lock);
    if (handed_back_count > 0)
    {
        *info = handed_back[0];
        memmove(handed_back, handed_back + 1, --handed_back_count * sizeof *handed_back);
        found = 1;
    }
    pthread_mutex_unlock(&handed_back_lock);
    return found;
}

/* Opens the pipe once, for reading and writing, so that a read waits for the next writer. */
static int open_pipe(void)
{
    const char *path = getenv("PSXSS_PIPE");
    if (pipe_fd >= 0)
        return 0;
    if (path == NULL)
    {
        fprintf(stderr, "posixsscom: PSXSS_PIPE is not set\n");
        return -1;
    }
    if (mkfifo(path, 0600) != 0 && errno != EEXIST)
    {
        perror(path);
        return -1;
    }
    pipe_fd = open(path, O_RDWR);
    if (pipe_fd < 0)
        perror(path);
    return pipe_fd < 0 ? -1 : 0;
}

/* Moves the next line into text; -1 when a signal interrupts the read, which consumes nothing. */
static int next_line(char *text)
{
    char *end;
    while ((end = memchr(pending, '\n', pending_len)) == NULL)
    {
        ssize_t n;
        if (pending_len == sizeof pending)
        {
            fprintf(stderr, "posixsscom: notification too long, skipped\n");
            pending_len = 0;
        }
        n = read(pipe_fd, pending + pending_len, sizeof pending - pending_len);
        if (n < 0)
            return -1;
        pending_len += n;
    }
    *end = '\0';
    strcpy(text, pending);
    pending_len -= end + 1 - pending;
    memmove(pending, end + 1, pending_len);
    return 0;
}

static int parse(const char *text, NotifyInfo_t *info)
{
    NotifyInfo_t read_info;
    int used = -1;
    if (sscanf(text, "%d %d %d %d %d %n", &read_info.command, &read_info.nat_pid, &read_info.psx_pid,
               &read_info.nat_ppid, &read_info.psx_ppid, &used) != 5 || text[used] != '\0')
        return 0;
    *info = read_info;
    return 1;
}

void WaitForNotification(NotifyInfo_t *info)
{
    char text[sizeof pending];
    if (sem_wait(&reader) != 0)
        return;
    while (!take_handed_back(info))
    {
        if (open_pipe() != 0)
        {
            pause();
            break;
        }
        if (next_line(text) != 0 || parse(text, info))
            break;
        fprintf(stderr, "posixsscom: malformed notification skipped: %s\n", text);
    }
    sem_post(&reader);
}

/* Connects a process for fork debugging (FORK_DBG) alone; other connection types get no POSIX pid. */
int ConnectToPSXSS(int connection_type, NotifyInfo_t *info)
{
    int running = connection_type == FORK_DBG && info->nat_pid > 0 && (kill(info->nat_pid, 0) == 0 || errno == EPERM);
    info->psx_pid = running ? info->nat_pid : 0;
    return running ? 0 : -1;
}

int TypeOfTheExecutable(const char *file)
{
    FILE *f = fopen(file, "rb");
    char head[4], *data;
    long size;
    int type = 0;
    if (f == NULL)
        return 0;
    size = fread(head, 1, 4, f);
    if ((size == 4 && memcmp(head, "\177ELF", 4) == 0) || (size >= 2 && memcmp(head, "#!", 2) == 0))
        type = PURE_POSIX;
    else if (size >= 2 && memcmp(head, "MZ", 2) == 0)
    {
        fseek(f, 0, SEEK_END);
        size = ftell(f);
        rewind(f);
        data = malloc(size);
        type = data != NULL && fread(data, 1, size, f) == (size_t)size && memmem(data, size, "posixsscom.dll", 14)
            ? MIXED_MODE : PURE_WINDOWS;
        free(data);
    }
    fclose(f);
    return type;
}

void RequestToPSXSS(int connection_type, NotifyInfo_t *info)
{
    if (connection_type != FORK_DBG)
        return;
    pthread_mutex_lock(&handed_back_lock);
    if (handed_back_count < 64)
    {
        handed_back[handed_back_count] = *info;
        handed_back[handed_back_count++].command = NEW_ATTACH;
    }
    pthread_mutex_unlock(&handed_back_lock);
}
