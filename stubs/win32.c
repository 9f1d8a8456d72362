/* Stand-in for the Windows API that the server calls (kernel32, user32, ole32, oleaut32 and the
 * C runtime's own entries), built into libwin32.so, to which OPCHDAServer.exe.config maps those
 * libraries. The rest of the C runtime (memcmp, malloc, ...) comes from libc, which this links. */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int32_t HRESULT;

#define S_OK 0
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define CO_E_OBJNOTREG ((HRESULT)0x800401FB)
#define WM_QUIT 18

/* new hands out memory below 2 GB, as the 32-bit process had, since the server keeps some
 * pointers in 32-bit fields. It maps pages at a low address that no mapping holds yet
 * (MAP_FIXED_NOREPLACE, on x86-64 and arm64 alike), moving on a page where a range is taken. The
 * search starts after the last block handed out, or at a lower block freed since, so the range of
 * a freed block is handed out again; past 2 GB it starts once more from the bottom. The block's
 * size is kept in front of it for delete. */
#define LOW_START ((uintptr_t)0x10000000)
#define LOW_END ((uintptr_t)0x80000000)

static uintptr_t lowSearch = LOW_START;
static pthread_mutex_t lowLock = PTHREAD_MUTEX_INITIALIZER;

void *new(unsigned size)
{
    size_t page = (size_t)sysconf(_SC_PAGESIZE), total = ((size_t)size + 16 + page - 1) / page * page;
    uintptr_t at, tried;
    char *p = NULL;
    pthread_mutex_lock(&lowLock);
    at = lowSearch;
    for (tried = 0; p == NULL && tried < LOW_END - LOW_START; tried += page, at += page) {
        if (at + total > LOW_END)
            at = LOW_START;
        char *m = mmap((void *)at, total, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (m == (char *)at)
            p = m;
        else if (m != MAP_FAILED)
            munmap(m, total); /* a kernel without MAP_FIXED_NOREPLACE mapped it elsewhere: taken */
        else if (errno != EEXIST)
            break;
    }
    if (p != NULL)
        lowSearch = (uintptr_t)p + total;
    pthread_mutex_unlock(&lowLock);
    if (p == NULL)
        return NULL;
    *(size_t *)p = total;
    return p + 16;
}

void delete(void *p)
{
    if (p != NULL) {
        pthread_mutex_lock(&lowLock);
        munmap((char *)p - 16, *(size_t *)((char *)p - 16));
        if ((uintptr_t)p - 16 < lowSearch)
            lowSearch = (uintptr_t)p - 16;
        pthread_mutex_unlock(&lowLock);
    }
}

size_t wcslen(const WCHAR *s)
{
    size_t n = 0;
    while (s[n] != 0)
        n++;
    return n;
}

#define POINTER_KEY ((uintptr_t)0x5A3C96E1B4D2870FULL)

void *_encode_pointer(void *p) { return (void *)((uintptr_t)p ^ POINTER_KEY); }
void *_decode_pointer(void *p) { return (void *)((uintptr_t)p ^ POINTER_KEY); }

void _cexit(void) { fflush(NULL); }

int32_t InterlockedIncrement(int32_t *p) { return __sync_add_and_fetch(p, 1); }

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

/* UTF-16 to UTF-8, for code pages 0 and 65001. With an output size of 0 it only measures. */
int WideCharToMultiByte(uint32_t codePage, uint32_t flags, const WCHAR *src, int srcLen, char *dst, int dstLen,
                        const char *defaultChar, int *usedDefault)
{
    int i, n = 0;
    if (codePage != 0 && codePage != 65001)
        return 0;
    if (srcLen < 0)
        srcLen = (int)wcslen(src) + 1;
    for (i = 0; i < srcLen; i++) {
        uint32_t c = src[i];
        char buf[4];
        int k;
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < srcLen && src[i + 1] >= 0xDC00 && src[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (src[++i] - 0xDC00);
        if (c < 0x80) {
            buf[0] = (char)c;
            k = 1;
        } else if (c < 0x800) {
            buf[0] = (char)(0xC0 | c >> 6);
            buf[1] = (char)(0x80 | (c & 0x3F));
            k = 2;
        } else if (c < 0x10000) {
            buf[0] = (char)(0xE0 | c >> 12);
            buf[1] = (char)(0x80 | ((c >> 6) & 0x3F));
            buf[2] = (char)(0x80 | (c & 0x3F));
            k = 3;
        } else {
            buf[0] = (char)(0xF0 | c >> 18);
            buf[1] = (char)(0x80 | ((c >> 12) & 0x3F));
            buf[2] = (char)(0x80 | ((c >> 6) & 0x3F));
            buf[3] = (char)(0x80 | (c & 0x3F));
            k = 4;
        }
        if (dstLen != 0) {
            if (n + k > dstLen)
                return 0;
            memcpy(dst + n, buf, k);
        }
        n += k;
    }
    return n;
}

/* Thread message queues: PostThreadMessageA adds to the queue of a thread, GetMessageA waits on
 * the caller's own. */
typedef struct {
    void *hwnd;
    uint32_t message;
    uintptr_t wParam;
    intptr_t lParam;
    uint32_t time;
    int32_t x, y;
} MSG;

struct queued {
    uint32_t thread;
    MSG msg;
    struct queued *next;
};

static pthread_mutex_t queueLock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t queueSignal = PTHREAD_COND_INITIALIZER;
static struct queued *queueHead;

int PostThreadMessageA(uint32_t thread, uint32_t message, uint32_t wParam, int32_t lParam)
{
    struct queued *q = calloc(1, sizeof *q), **tail;
    if (q == NULL)
        return 0;
    q->thread = thread;
    q->msg.message = message;
    q->msg.wParam = wParam;
    q->msg.lParam = lParam;
    q->msg.time = (uint32_t)time(NULL);
    pthread_mutex_lock(&queueLock);
    for (tail = &queueHead; *tail != NULL; tail = &(*tail)->next)
        ;
    *tail = q;
    pthread_cond_broadcast(&queueSignal);
    pthread_mutex_unlock(&queueLock);
    return 1;
}

int GetMessageA(MSG *msg, void *hwnd, uint32_t filterMin, uint32_t filterMax)
{
    uint32_t self = GetCurrentThreadId();
    struct queued **q;
    pthread_mutex_lock(&queueLock);
    for (;;) {
        for (q = &queueHead; *q != NULL && (*q)->thread != self; q = &(*q)->next)
            ;
        if (*q != NULL)
            break;
        pthread_cond_wait(&queueSignal, &queueLock);
    }
    struct queued *found = *q;
    *q = found->next;
    pthread_mutex_unlock(&queueLock);
    *msg = found->msg;
    free(found);
    return msg->message == WM_QUIT ? 0 : 1;
}

/* Thread messages go to no window: there is nothing to translate or dispatch. */
int TranslateMessage(const MSG *msg) { return 0; }
intptr_t DispatchMessageA(const MSG *msg) { return 0; }

/* No timers are ever set. */
int KillTimer(void *hwnd, uintptr_t id) { return 0; }

int MessageBoxA(void *hwnd, const char *text, const char *caption, uint32_t type)
{
    fprintf(stderr, "%s: %s\n", caption != NULL ? caption : "Error", text != NULL ? text : "");
    return 1; /* IDOK */
}

HRESULT CoInitializeEx(void *reserved, uint32_t coInit) { return S_OK; }
void CoUninitialize(void) {}

/* The task allocator: an IMalloc whose Alloc (slot 3) and Free (slot 5) are malloc and free. */
typedef struct IMalloc {
    void **vtbl;
} IMalloc;

static void *MallocAlloc(IMalloc *self, size_t size) { return malloc(size); }
static void MallocFree(IMalloc *self, void *p) { free(p); }
static void *mallocTable[] = { NULL, NULL, NULL, (void *)MallocAlloc, NULL, (void *)MallocFree };
static IMalloc taskMalloc = { mallocTable };

HRESULT CoGetMalloc(uint32_t context, IMalloc **ppMalloc)
{
    *ppMalloc = &taskMalloc;
    return S_OK;
}

void CoTaskMemFree(void *p) { free(p); }

/* FILETIME: 100-nanosecond intervals since 1601-01-01, UTC. */
HRESULT CoFileTimeNow(uint64_t *fileTime)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    *fileTime = (uint64_t)ts.tv_sec * 10000000u + (uint64_t)ts.tv_nsec / 100u + 116444736000000000ULL;
    return S_OK;
}

/* The class object table of this process. */
struct classObject {
    unsigned char clsid[16];
    void *object;
    uint32_t id;
};

static struct classObject classObjects[16];
static uint32_t lastClassObjectId;
static pthread_mutex_t classLock = PTHREAD_MUTEX_INITIALIZER;

HRESULT CoRegisterClassObject(const void *clsid, void *object, uint32_t context, uint32_t flags, uint32_t *id)
{
    HRESULT hr = E_OUTOFMEMORY;
    pthread_mutex_lock(&classLock);
    for (int i = 0; i < 16; i++) {
        if (classObjects[i].id == 0) {
            memcpy(classObjects[i].clsid, clsid, 16);
            classObjects[i].object = object;
            classObjects[i].id = *id = ++lastClassObjectId;
            hr = S_OK;
            break;
        }
    }
    pthread_mutex_unlock(&classLock);
    return hr;
}

HRESULT CoRevokeClassObject(uint32_t id)
{
    HRESULT hr = CO_E_OBJNOTREG;
    pthread_mutex_lock(&classLock);
    for (int i = 0; i < 16; i++) {
        if (id != 0 && classObjects[i].id == id) {
            memset(&classObjects[i], 0, sizeof classObjects[i]);
            hr = S_OK;
        }
    }
    pthread_mutex_unlock(&classLock);
    return hr;
}

/* For the host: the class object registered for a CLSID. */
HRESULT CoGetClassObject(const void *clsid, uint32_t context, void *serverInfo, const void *iid, void **ppv)
{
    HRESULT hr = REGDB_E_CLASSNOTREG;
    *ppv = NULL;
    pthread_mutex_lock(&classLock);
    for (int i = 0; i < 16; i++) {
        if (classObjects[i].id != 0 && memcmp(classObjects[i].clsid, clsid, 16) == 0) {
            *ppv = classObjects[i].object;
            hr = S_OK;
        }
    }
    pthread_mutex_unlock(&classLock);
    return hr;
}

/* VARIANT: vt, three reserved words and two pointer-sized fields. */
typedef struct {
    uint16_t vt, r1, r2, r3;
    void *data;
    void *record;
} VARIANT;

#define VT_BSTR 8

void VariantInit(VARIANT *v) { v->vt = 0; }

/* A BSTR's byte length stands in the 4 bytes before its text. */
HRESULT VariantCopy(VARIANT *dst, const VARIANT *src)
{
    *dst = *src;
    if (src->vt == VT_BSTR && src->data != NULL) {
        uint32_t bytes = ((uint32_t *)src->data)[-1];
        char *copy = malloc(bytes + 6);
        if (copy == NULL)
            return E_OUTOFMEMORY;
        memcpy(copy, (char *)src->data - 4, bytes + 6);
        dst->data = copy + 4;
    }
    return S_OK;
}
