/* Stand-in for the Windows DLLs that the module calls (KERNEL32.dll, MSVCR100.dll and
   PocoFoundation.dll), for running it on Linux under Mono. It holds only the functions that the
   module's jobs call; memmove is libc's, found through this library's own dependency on it. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/mman.h>
#include <unistd.h>

/* The module keeps pointers in 4-byte slots and reads them back sign-extended, as a 32-bit
   process would, so its memory comes from below 2 GiB: each block is its own mapping, with its
   length in front of it. */
#define LOW_BASE 0x10000000UL
#define LOW_LIMIT 0x80000000UL

static uintptr_t next_address = LOW_BASE;

void *new(unsigned int size)
{
	size_t page = (size_t)sysconf(_SC_PAGESIZE);
	size_t length = (sizeof(size_t) + size + page - 1) / page * page;
	uintptr_t address = next_address;
	int wrapped = 0;
	for (;;) {
		if (address + length > LOW_LIMIT) {
			if (wrapped++)
				return NULL;
			address = LOW_BASE;
		}
		void *block = mmap((void *)address, length, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
		if (block == (void *)address) {
			next_address = address + length;
			*(size_t *)block = length;
			return (size_t *)block + 1;
		}
		if (block != MAP_FAILED)
			munmap(block, length);
		address += page;
	}
}

void delete(void *pointer)
{
	if (pointer != NULL) {
		size_t *block = (size_t *)pointer - 1;
		munmap(block, *block);
	}
}

/* Poco::Mutex and the critical section that it is: the 24-byte block points to a recursive
   pthread mutex. */
void *MutexConstruct(void *mutex)
{
	pthread_mutexattr_t attributes;
	pthread_mutex_t *lock = malloc(sizeof(pthread_mutex_t));
	pthread_mutexattr_init(&attributes);
	pthread_mutexattr_settype(&attributes, PTHREAD_MUTEX_RECURSIVE);
	pthread_mutex_init(lock, &attributes);
	pthread_mutexattr_destroy(&attributes);
	*(pthread_mutex_t **)mutex = lock;
	return mutex;
}

void MutexDestruct(void *mutex)
{
	pthread_mutex_destroy(*(pthread_mutex_t **)mutex);
	free(*(pthread_mutex_t **)mutex);
}

void EnterCriticalSection(void *section)
{
	pthread_mutex_lock(*(pthread_mutex_t **)section);
}

void LeaveCriticalSection(void *section)
{
	pthread_mutex_unlock(*(pthread_mutex_t **)section);
}

/* An encoded pointer is the pointer with its bits mixed by a fixed key; decoding undoes it. */
#define POINTER_KEY ((uintptr_t)0x5DEECE66DUL)

void *EncodePointer(void *pointer)
{
	return (void *)((uintptr_t)pointer ^ POINTER_KEY);
}

void *DecodePointer(void *pointer)
{
	return (void *)((uintptr_t)pointer ^ POINTER_KEY);
}
