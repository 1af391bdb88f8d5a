/* Stand-in for Windows' job objects, which Mono lacks. Mono maps kernel32.dll to its own process,
   so this library, loaded with LD_PRELOAD, is where it finds these functions. A handle is a
   pointer to a block that holds either a job or a process id. */
#include <signal.h>
#include <stdlib.h>
#include <sys/types.h>

#define KILL_ON_JOB_CLOSE 0x2000
#define EXTENDED_LIMIT_INFORMATION 9

typedef struct { int job; pid_t pid; unsigned flags; int count; pid_t *pids; } handle_t;

static handle_t *make(int job, pid_t pid) {
    handle_t *handle = calloc(1, sizeof(handle_t));
    if (handle) { handle->job = job; handle->pid = pid; }
    return handle;
}

void *CreateJobObjectW(void *attributes, const void *name) { return make(1, 0); }

/* LimitFlags follows the two 64-bit time limits that open the limit information. */
int SetInformationJobObject(handle_t *job, int type, const void *info, unsigned length) {
    if (!job || !job->job || type != EXTENDED_LIMIT_INFORMATION || length < 20) return 0;
    job->flags = *(const unsigned *)((const char *)info + 16);
    return 1;
}

void *OpenProcess(unsigned access, int inherit, unsigned id) { return kill((pid_t)id, 0) == 0 ? make(0, (pid_t)id) : NULL; }

int AssignProcessToJobObject(handle_t *job, handle_t *process) {
    if (!job || !job->job || !process || process->job) return 0;
    pid_t *pids = realloc(job->pids, (job->count + 1) * sizeof(pid_t));
    if (!pids) return 0;
    pids[job->count++] = process->pid;
    job->pids = pids;
    return 1;
}

int CloseHandle(handle_t *handle) {
    if (!handle) return 0;
    if (handle->job && (handle->flags & KILL_ON_JOB_CLOSE))
        for (int index = 0; index < handle->count; index++) kill(handle->pids[index], SIGKILL);
    free(handle->pids);
    free(handle);
    return 1;
}
