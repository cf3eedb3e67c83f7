/*
 * netclient.dll - stand-in for the native networking library of LordeTo, which is served
 * nowhere. It is written from the calls in LordeTo/src/DllApi.cs alone; nothing in it comes
 * from the maker's library. It exports exactly what DllApi imports:
 *   TcpClientStart, TcpClientSend         a TCP client that delivers whole frames (TcpPacket.cs)
 *   StartThreadPool, SubmitTask,
 *   CloseThreadPool                       a small worker pool that runs submitted tasks
 *   Echs_TcpClient_ReConnection           a thread that reconnects and calls back every N seconds
 * All exports and callbacks are __stdcall (32-bit Windows).
 *
 * Build: i686-w64-mingw32-gcc -shared -O2 -Wall -o netclient.dll stubs/netclient/netclient.c -lws2_32 -Wl,--kill-at
 */
#define _WIN32_WINNT 0x0600
#include <winsock2.h>
#include <ws2tcpip.h>
#include <windows.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __declspec(dllexport)

#define HEADER_LENGTH 8                     /* flag, body length */
#define MAX_BODY_LENGTH (16 * 1024 * 1024)
#define WORKER_COUNT 4

/* enOperation passed to OnClose */
#define CLOSE_OP_CONNECT 1                  /* asynchronous connect failed */
#define CLOSE_OP_RECEIVE 2                  /* peer closed or receive failed */
#define CLOSE_OP_FRAME 3                    /* frame header with an impossible length */

typedef void (__stdcall *OnReceiveProc)(void *pSender, int connId, const BYTE *pData, int length);
typedef void (__stdcall *OnCloseProc)(void *pSender, int connId, int operation, int errorCode);
typedef void (__stdcall *OnConnectProc)(void *pSender, int connId);
typedef void (__stdcall *ReconnectionProc)(int status);

typedef struct TSocketTask TSocketTask;
typedef void (__stdcall *TaskProc)(TSocketTask *pTask);

/* Read by SocketTask.GetTaskFromPtr: the two layouts must stay identical. */
struct TSocketTask
{
    TaskProc fn;
    void *sender;
    int connId;
    BYTE *buf;
    int bufLen;
    int bufType;                            /* 0 = buf is a copy owned by the pool */
    void *wParam;
    void *lParam;
};

typedef void (__stdcall *PoolProc)(void);
typedef void (__stdcall *WorkerProc)(int threadId);

typedef struct QueuedTask
{
    TSocketTask task;                       /* first, so a task pointer is also the item pointer */
    struct QueuedTask *next;
} QueuedTask;

/* The one client. Its address is the pSender of every callback. */
static struct
{
    SRWLOCK lock;                           /* guards sock, connId and sending */
    SOCKET sock;
    int connId;
    char host[256];
    int port;
    OnReceiveProc onReceive;
    OnCloseProc onClose;
    OnConnectProc onConnect;
} g_client = { SRWLOCK_INIT, INVALID_SOCKET, 0, "", 0, NULL, NULL, NULL };

static struct
{
    SRWLOCK lock;                           /* guards everything below */
    CONDITION_VARIABLE wake;
    BOOL running;
    BOOL stopping;
    QueuedTask *head;
    QueuedTask *tail;
    HANDLE threads[WORKER_COUNT];
} g_pool = { SRWLOCK_INIT, CONDITION_VARIABLE_INIT, FALSE, FALSE, NULL, NULL, { NULL } };

static struct
{
    SRWLOCK lock;
    HANDLE thread;
    int intervalSeconds;
    ReconnectionProc callback;
} g_reconnect = { SRWLOCK_INIT, NULL, 0, NULL };

static volatile LONG g_nextConnId = 0;

/* ---------------------------------------------------------------- TCP client */

static SOCKET ConnectSocket(const char *host, int port)
{
    struct addrinfo hints, *results, *ai;
    char service[16];
    SOCKET s = INVALID_SOCKET;

    memset(&hints, 0, sizeof(hints));
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    hints.ai_protocol = IPPROTO_TCP;
    snprintf(service, sizeof(service), "%d", port);
    if (getaddrinfo(host, service, &hints, &results) != 0)
    {
        return INVALID_SOCKET;
    }
    for (ai = results; ai != NULL; ai = ai->ai_next)
    {
        s = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
        if (s == INVALID_SOCKET)
        {
            continue;
        }
        if (connect(s, ai->ai_addr, (int)ai->ai_addrlen) == 0)
        {
            break;
        }
        closesocket(s);
        s = INVALID_SOCKET;
    }
    freeaddrinfo(results);
    return s;
}

static BOOL ReceiveAll(SOCKET s, BYTE *buf, int length)
{
    while (length > 0)
    {
        int n = recv(s, (char *)buf, length, 0);
        if (n <= 0)
        {
            return FALSE;
        }
        buf += n;
        length -= n;
    }
    return TRUE;
}

/* Reads frames until the connection ends, hands each whole frame to OnReceive, then calls OnClose. */
static DWORD WINAPI ReceiveThread(LPVOID param)
{
    SOCKET s = (SOCKET)param;
    int connId;
    int operation = CLOSE_OP_RECEIVE;
    int errorCode = 0;

    AcquireSRWLockShared(&g_client.lock);
    connId = g_client.connId;
    ReleaseSRWLockShared(&g_client.lock);

    for (;;)
    {
        BYTE header[HEADER_LENGTH];
        BYTE *frame;
        int bodyLength;

        if (!ReceiveAll(s, header, HEADER_LENGTH))
        {
            errorCode = WSAGetLastError();
            break;
        }
        memcpy(&bodyLength, header + 4, sizeof(bodyLength));
        if (bodyLength < 0 || bodyLength > MAX_BODY_LENGTH)
        {
            operation = CLOSE_OP_FRAME;
            break;
        }
        frame = (BYTE *)malloc(HEADER_LENGTH + bodyLength);
        if (frame == NULL)
        {
            errorCode = ERROR_OUTOFMEMORY;
            break;
        }
        memcpy(frame, header, HEADER_LENGTH);
        if (!ReceiveAll(s, frame + HEADER_LENGTH, bodyLength))
        {
            errorCode = WSAGetLastError();
            free(frame);
            break;
        }
        if (g_client.onReceive != NULL)
        {
            g_client.onReceive(&g_client, connId, frame, HEADER_LENGTH + bodyLength);
        }
        free(frame);
    }

    AcquireSRWLockExclusive(&g_client.lock);
    if (g_client.sock == s)
    {
        g_client.sock = INVALID_SOCKET;
    }
    ReleaseSRWLockExclusive(&g_client.lock);
    closesocket(s);
    if (g_client.onClose != NULL)
    {
        g_client.onClose(&g_client, connId, operation, errorCode);
    }
    return 0;
}

/* Connects to the stored host and port, calls OnConnect and starts the receive thread. */
static BOOL Connect(void)
{
    SOCKET s = ConnectSocket(g_client.host, g_client.port);
    HANDLE thread;
    int connId;

    if (s == INVALID_SOCKET)
    {
        return FALSE;
    }
    connId = (int)InterlockedIncrement(&g_nextConnId);
    AcquireSRWLockExclusive(&g_client.lock);
    g_client.sock = s;
    g_client.connId = connId;
    ReleaseSRWLockExclusive(&g_client.lock);

    /* OnConnect comes before the first OnReceive. */
    if (g_client.onConnect != NULL)
    {
        g_client.onConnect(&g_client, connId);
    }
    thread = CreateThread(NULL, 0, ReceiveThread, (LPVOID)s, 0, NULL);
    if (thread == NULL)
    {
        AcquireSRWLockExclusive(&g_client.lock);
        g_client.sock = INVALID_SOCKET;
        ReleaseSRWLockExclusive(&g_client.lock);
        closesocket(s);
        if (g_client.onClose != NULL)
        {
            g_client.onClose(&g_client, connId, CLOSE_OP_RECEIVE, (int)GetLastError());
        }
        return FALSE;
    }
    CloseHandle(thread);
    return TRUE;
}

static DWORD WINAPI ConnectThread(LPVOID param)
{
    (void)param;
    if (!Connect() && g_client.onClose != NULL)
    {
        g_client.onClose(&g_client, 0, CLOSE_OP_CONNECT, WSAGetLastError());
    }
    return 0;
}

static BOOL IsConnected(void)
{
    BOOL connected;

    AcquireSRWLockShared(&g_client.lock);
    connected = g_client.sock != INVALID_SOCKET;
    ReleaseSRWLockShared(&g_client.lock);
    return connected;
}

/*
 * Starts the client. With async FALSE it connects before returning and returns FALSE when the
 * connection fails; with async TRUE it connects on another thread and reports a failure through
 * OnClose. smartConfig is accepted and has no effect in this stand-in.
 */
EXPORT BOOL __stdcall TcpClientStart(const char *address, int port, BOOL async,
    OnReceiveProc onReceive, OnCloseProc onClose, OnConnectProc onConnect, BOOL smartConfig)
{
    WSADATA wsaData;
    HANDLE thread;

    (void)smartConfig;
    if (address == NULL || strlen(address) >= sizeof(g_client.host) || IsConnected())
    {
        return FALSE;
    }
    if (WSAStartup(MAKEWORD(2, 2), &wsaData) != 0)
    {
        return FALSE;
    }
    strcpy(g_client.host, address);
    g_client.port = port;
    g_client.onReceive = onReceive;
    g_client.onClose = onClose;
    g_client.onConnect = onConnect;

    if (!async)
    {
        return Connect();
    }
    thread = CreateThread(NULL, 0, ConnectThread, NULL, 0, NULL);
    if (thread == NULL)
    {
        return FALSE;
    }
    CloseHandle(thread);
    return TRUE;
}

/* Sends the bytes whole; concurrent senders never interleave. */
EXPORT BOOL __stdcall TcpClientSend(const BYTE *data, int length)
{
    BOOL sent = FALSE;

    AcquireSRWLockExclusive(&g_client.lock);
    if (g_client.sock != INVALID_SOCKET && data != NULL && length >= 0)
    {
        sent = TRUE;
        while (length > 0)
        {
            int n = send(g_client.sock, (const char *)data, length, 0);
            if (n == SOCKET_ERROR)
            {
                sent = FALSE;
                break;
            }
            data += n;
            length -= n;
        }
    }
    ReleaseSRWLockExclusive(&g_client.lock);
    return sent;
}

/* ---------------------------------------------------------------- thread pool */

static void FreeTask(QueuedTask *item)
{
    if (item->task.bufType == 0)
    {
        free(item->task.buf);
    }
    free(item);
}

static DWORD WINAPI WorkerThread(LPVOID param)
{
    (void)param;
    for (;;)
    {
        QueuedTask *item;

        AcquireSRWLockExclusive(&g_pool.lock);
        while (g_pool.head == NULL && !g_pool.stopping)
        {
            SleepConditionVariableSRW(&g_pool.wake, &g_pool.lock, INFINITE, 0);
        }
        if (g_pool.stopping)
        {
            ReleaseSRWLockExclusive(&g_pool.lock);
            break;
        }
        item = g_pool.head;
        g_pool.head = item->next;
        if (g_pool.head == NULL)
        {
            g_pool.tail = NULL;
        }
        ReleaseSRWLockExclusive(&g_pool.lock);

        item->task.fn(&item->task);
        FreeTask(item);
    }
    return 0;
}

/* The four callbacks are accepted and not called: LordeTo passes null for all of them. */
EXPORT BOOL __stdcall StartThreadPool(PoolProc onStartup, PoolProc onShutdown, WorkerProc onWorkerThreadStart, WorkerProc onWorkerThreadEnd)
{
    int i;

    (void)onStartup;
    (void)onShutdown;
    (void)onWorkerThreadStart;
    (void)onWorkerThreadEnd;
    AcquireSRWLockExclusive(&g_pool.lock);
    if (g_pool.running)
    {
        ReleaseSRWLockExclusive(&g_pool.lock);
        return FALSE;
    }
    g_pool.running = TRUE;
    g_pool.stopping = FALSE;
    ReleaseSRWLockExclusive(&g_pool.lock);

    for (i = 0; i < WORKER_COUNT; i++)
    {
        g_pool.threads[i] = CreateThread(NULL, 0, WorkerThread, NULL, 0, NULL);
        if (g_pool.threads[i] == NULL)
        {
            return FALSE;
        }
    }
    return TRUE;
}

/*
 * Queues fn(pTask). bufferType 0 copies pBuffer (it is valid only during the caller's
 * OnReceive); any other value passes the pointer through and the caller keeps it alive. The
 * queue has no limit, so dwMaxWait is never waited on.
 */
EXPORT BOOL __stdcall SubmitTask(TaskProc fn, void *pSender, int connId, const BYTE *pBuffer, int length,
    int bufferType, void *wParam, void *lParam, int dwMaxWait)
{
    QueuedTask *item;

    (void)dwMaxWait;
    if (fn == NULL || length < 0 || (length > 0 && pBuffer == NULL))
    {
        return FALSE;
    }
    item = (QueuedTask *)calloc(1, sizeof(QueuedTask));
    if (item == NULL)
    {
        return FALSE;
    }
    item->task.fn = fn;
    item->task.sender = pSender;
    item->task.connId = connId;
    item->task.bufLen = length;
    item->task.bufType = bufferType;
    item->task.wParam = wParam;
    item->task.lParam = lParam;
    if (bufferType == 0)
    {
        item->task.buf = (BYTE *)malloc(length > 0 ? length : 1);
        if (item->task.buf == NULL)
        {
            free(item);
            return FALSE;
        }
        memcpy(item->task.buf, pBuffer, length);
    }
    else
    {
        item->task.buf = (BYTE *)pBuffer;
    }

    AcquireSRWLockExclusive(&g_pool.lock);
    if (!g_pool.running || g_pool.stopping)
    {
        ReleaseSRWLockExclusive(&g_pool.lock);
        FreeTask(item);
        return FALSE;
    }
    if (g_pool.tail == NULL)
    {
        g_pool.head = item;
    }
    else
    {
        g_pool.tail->next = item;
    }
    g_pool.tail = item;
    ReleaseSRWLockExclusive(&g_pool.lock);
    WakeConditionVariable(&g_pool.wake);
    return TRUE;
}

/*
 * Stops the workers after their current task, waiting at most maxWaitMs, and drops the tasks
 * still queued. Returns FALSE when the workers did not all end in time.
 */
EXPORT BOOL __stdcall CloseThreadPool(int maxWaitMs)
{
    QueuedTask *item;
    int count = 0;
    BOOL ended;

    AcquireSRWLockExclusive(&g_pool.lock);
    if (!g_pool.running || g_pool.stopping)
    {
        ReleaseSRWLockExclusive(&g_pool.lock);
        return FALSE;
    }
    g_pool.stopping = TRUE;
    ReleaseSRWLockExclusive(&g_pool.lock);
    WakeAllConditionVariable(&g_pool.wake);

    while (count < WORKER_COUNT && g_pool.threads[count] != NULL)
    {
        count++;
    }
    ended = count == 0 || WaitForMultipleObjects(count, g_pool.threads, TRUE, maxWaitMs < 0 ? INFINITE : (DWORD)maxWaitMs) != WAIT_TIMEOUT;
    while (count > 0)
    {
        count--;
        CloseHandle(g_pool.threads[count]);
        g_pool.threads[count] = NULL;
    }

    AcquireSRWLockExclusive(&g_pool.lock);
    while ((item = g_pool.head) != NULL)
    {
        g_pool.head = item->next;
        FreeTask(item);
    }
    g_pool.tail = NULL;
    g_pool.running = FALSE;
    ReleaseSRWLockExclusive(&g_pool.lock);
    return ended;
}

/* ---------------------------------------------------------------- reconnection */

static DWORD WINAPI ReconnectionThread(LPVOID param)
{
    (void)param;
    for (;;)
    {
        int intervalSeconds;
        ReconnectionProc callback;

        AcquireSRWLockShared(&g_reconnect.lock);
        intervalSeconds = g_reconnect.intervalSeconds;
        callback = g_reconnect.callback;
        ReleaseSRWLockShared(&g_reconnect.lock);

        Sleep((DWORD)intervalSeconds * 1000);
        if (!IsConnected() && g_client.host[0] != '\0')
        {
            Connect();
        }
        if (callback != NULL)
        {
            callback(IsConnected() ? 1 : 0);
        }
    }
    return 0;
}

/*
 * Every intervalSeconds seconds: reconnects to the last address and port if the connection is
 * down, then calls the callback at callbackAddress, void __stdcall cb(int status), with 1 when
 * connected and 0 when not. A second call replaces the interval and the callback.
 */
EXPORT BOOL __stdcall Echs_TcpClient_ReConnection(int intervalSeconds, int callbackAddress)
{
    BOOL started = TRUE;

    if (intervalSeconds <= 0)
    {
        return FALSE;
    }
    AcquireSRWLockExclusive(&g_reconnect.lock);
    g_reconnect.intervalSeconds = intervalSeconds;
    g_reconnect.callback = (ReconnectionProc)(INT_PTR)callbackAddress;
    if (g_reconnect.thread == NULL)
    {
        g_reconnect.thread = CreateThread(NULL, 0, ReconnectionThread, NULL, 0, NULL);
        started = g_reconnect.thread != NULL;
    }
    ReleaseSRWLockExclusive(&g_reconnect.lock);
    return started;
}
