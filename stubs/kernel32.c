/*
 * Stand-in for the five kernel32.dll semaphore functions that RALLAVIO.Common's Semaphore
 * P/Invokes (CreateSemaphore, OpenSemaphore, WaitForSingleObject, ReleaseSemaphore,
 * CloseHandle), for Linux under Mono, over POSIX semaphores. A named semaphore is opened with
 * sem_open, so two processes share it; an unnamed one lives in this process. Handles are small
 * integers, since the managed signatures use int. RALLAVIO.Common.dll.config maps kernel32.dll
 * to this library.
 */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <semaphore.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_HANDLES 1024
#define WAIT_OBJECT_0 0x00000000
#define WAIT_TIMEOUT 0x00000102
#define WAIT_FAILED 0xFFFFFFFF
#define INFINITE 0xFFFFFFFF

typedef struct {
	sem_t *sem;
	int named;
	int max_count;
} slot_t;

static slot_t slots[MAX_HANDLES];
static pthread_mutex_t slots_lock = PTHREAD_MUTEX_INITIALIZER;

/* A POSIX name is "/" and one path component: other '/' characters become '_'. */
static void posix_name(const char *name, char *out, size_t size)
{
	size_t i;
	out[0] = '/';
	for (i = 0; name[i] && i + 2 < size; i++)
		out[i + 1] = name[i] == '/' ? '_' : name[i];
	out[i + 1] = '\0';
}

static int add_handle(sem_t *sem, int named, int max_count)
{
	int i, handle = 0;
	pthread_mutex_lock(&slots_lock);
	for (i = 0; i < MAX_HANDLES; i++) {
		if (slots[i].sem == NULL) {
			slots[i].sem = sem;
			slots[i].named = named;
			slots[i].max_count = max_count;
			handle = i + 1;
			break;
		}
	}
	pthread_mutex_unlock(&slots_lock);
	return handle;
}

static slot_t *get_slot(int handle)
{
	if (handle < 1 || handle > MAX_HANDLES || slots[handle - 1].sem == NULL)
		return NULL;
	return &slots[handle - 1];
}

static sem_t *open_named(const char *name, int flags, int initial)
{
	char pname[256];
	sem_t *sem;
	posix_name(name, pname, sizeof pname);
	sem = flags ? sem_open(pname, flags, 0666, (unsigned)initial) : sem_open(pname, 0);
	return sem == SEM_FAILED ? NULL : sem;
}

/* An existing name is opened with its own count, as on Windows. Returns 0 on failure. */
int CreateSemaphore(int security_attributes, int initial_count, int maximum_count, const char *name)
{
	sem_t *sem;
	int handle;
	if (initial_count < 0 || maximum_count <= 0 || initial_count > maximum_count)
		return 0;
	if (name != NULL) {
		sem = open_named(name, O_CREAT, initial_count);
		if (sem == NULL)
			return 0;
		handle = add_handle(sem, 1, maximum_count);
		if (handle == 0)
			sem_close(sem);
		return handle;
	}
	sem = malloc(sizeof(sem_t));
	if (sem == NULL || sem_init(sem, 0, (unsigned)initial_count) != 0) {
		free(sem);
		return 0;
	}
	handle = add_handle(sem, 0, maximum_count);
	if (handle == 0) {
		sem_destroy(sem);
		free(sem);
	}
	return handle;
}

/* Opens a named semaphore that exists; 0 when it does not. The maximum is not known here. */
int OpenSemaphore(int desired_access, int inherit_handle, const char *name)
{
	sem_t *sem = name ? open_named(name, 0, 0) : NULL;
	int handle;
	if (sem == NULL)
		return 0;
	handle = add_handle(sem, 1, INT32_MAX);
	if (handle == 0)
		sem_close(sem);
	return handle;
}

unsigned int WaitForSingleObject(int handle, unsigned int timeout_msec)
{
	slot_t *slot = get_slot(handle);
	struct timespec deadline;
	int rc;
	if (slot == NULL)
		return WAIT_FAILED;
	if (timeout_msec == INFINITE) {
		while ((rc = sem_wait(slot->sem)) != 0 && errno == EINTR)
			;
		return rc == 0 ? WAIT_OBJECT_0 : WAIT_FAILED;
	}
	clock_gettime(CLOCK_REALTIME, &deadline);
	deadline.tv_sec += timeout_msec / 1000;
	deadline.tv_nsec += (long)(timeout_msec % 1000) * 1000000L;
	if (deadline.tv_nsec >= 1000000000L) {
		deadline.tv_sec += 1;
		deadline.tv_nsec -= 1000000000L;
	}
	while ((rc = sem_timedwait(slot->sem, &deadline)) != 0 && errno == EINTR)
		;
	if (rc == 0)
		return WAIT_OBJECT_0;
	return errno == ETIMEDOUT ? WAIT_TIMEOUT : WAIT_FAILED;
}

/* Fails (0) when the count would go past the maximum, as on Windows. */
int ReleaseSemaphore(int handle, int release_count, int64_t *previous_count)
{
	slot_t *slot = get_slot(handle);
	int value, i;
	if (slot == NULL || release_count <= 0 || sem_getvalue(slot->sem, &value) != 0)
		return 0;
	if (value < 0)
		value = 0;
	if ((int64_t)value + release_count > slot->max_count)
		return 0;
	for (i = 0; i < release_count; i++)
		if (sem_post(slot->sem) != 0)
			return 0;
	if (previous_count != NULL)
		*previous_count = value;
	return 1;
}

int CloseHandle(int handle)
{
	slot_t *slot;
	int ok = 0;
	pthread_mutex_lock(&slots_lock);
	slot = get_slot(handle);
	if (slot != NULL) {
		if (slot->named) {
			ok = sem_close(slot->sem) == 0;
		} else {
			ok = sem_destroy(slot->sem) == 0;
			free(slot->sem);
		}
		slot->sem = NULL;
	}
	pthread_mutex_unlock(&slots_lock);
	return ok;
}
