/* Stand-in for Windows' kernel32.dll where the OS is not Windows: the four calls that
   AquesTalkTest.cs makes, on POSIX threads. A handle is a recursive mutex, as a Windows
   mutex is. Built into libkernel32.so and mapped by src/AquesTalkTest/App.config. */
#include <pthread.h>
#include <stdlib.h>

void *CreateMutexA(void *attributes, int initialOwner, const char *name)
{
	pthread_mutexattr_t attr;
	pthread_mutex_t *mutex = malloc(sizeof *mutex);
	pthread_mutexattr_init(&attr);
	pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);
	pthread_mutex_init(mutex, &attr);
	pthread_mutexattr_destroy(&attr);
	if (initialOwner)
	{
		pthread_mutex_lock(mutex);
	}
	return mutex;
}

/* The code always waits INFINITE; 0 is WAIT_OBJECT_0. */
unsigned int WaitForSingleObject(void *handle, unsigned int milliseconds)
{
	pthread_mutex_lock(handle);
	return 0;
}

int ReleaseMutex(void *handle)
{
	return pthread_mutex_unlock(handle) == 0;
}

int CloseHandle(void *handle)
{
	pthread_mutex_destroy(handle);
	free(handle);
	return 1;
}
