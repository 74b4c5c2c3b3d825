/*
 * Stand-in for Windows' iphlpapi.dll on Linux under Mono: only GetExtendedTcpTable, as NetWatch
 * calls it (TCP_TABLE_OWNER_PID_ALL for AF_INET and AF_INET6).
 *
 * Mono resolves DllImport("iphlpapi.dll") to libiphlpapi.so on LD_LIBRARY_PATH. The rows are this
 * machine's real TCP sockets: IPv4 from /proc/net/tcp, IPv6 from /proc/net/tcp6, each owning pid
 * found by scanning the /proc/<pid>/fd links "socket:[inode]". The table is laid out as Windows
 * lays out MIB_TCPTABLE_OWNER_PID / MIB_TCP6TABLE_OWNER_PID: a 4-byte row count, then 24-byte
 * MIB_TCPROW_OWNER_PID or 56-byte MIB_TCP6ROW_OWNER_PID rows, addresses and ports in network byte
 * order (a port in the low 16 bits of its DWORD). bOrder is not honoured: rows come in kernel
 * order (NetWatch asks for unsorted tables). A socket whose owner cannot be seen (another user's
 * process without the rights to read its fds, or a TIME_WAIT socket) gets pid 0.
 */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <arpa/inet.h>

#define NO_ERROR 0u
#define ERROR_NOT_ENOUGH_MEMORY 8u
#define ERROR_GEN_FAILURE 31u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_INSUFFICIENT_BUFFER 122u

#define WIN_AF_INET 2
#define WIN_AF_INET6 23
#define TCP_TABLE_OWNER_PID_ALL 5

typedef struct
{
    uint32_t dwState;
    uint32_t dwLocalAddr;
    uint32_t dwLocalPort;
    uint32_t dwRemoteAddr;
    uint32_t dwRemotePort;
    uint32_t dwOwningPid;
} MIB_TCPROW_OWNER_PID;

typedef struct
{
    unsigned char ucLocalAddr[16];
    uint32_t dwLocalScopeId;
    uint32_t dwLocalPort;
    unsigned char ucRemoteAddr[16];
    uint32_t dwRemoteScopeId;
    uint32_t dwRemotePort;
    uint32_t dwState;
    uint32_t dwOwningPid;
} MIB_TCP6ROW_OWNER_PID;

_Static_assert(sizeof(MIB_TCPROW_OWNER_PID) == 24, "MIB_TCPROW_OWNER_PID is 24 bytes");
_Static_assert(sizeof(MIB_TCP6ROW_OWNER_PID) == 56, "MIB_TCP6ROW_OWNER_PID is 56 bytes");

/* One socket line of /proc/net/tcp or /proc/net/tcp6, addresses as the kernel's native words. */
typedef struct
{
    uint32_t local[4];
    uint32_t remote[4];
    unsigned localPort;
    unsigned remotePort;
    unsigned state;
    unsigned long inode;
    uint32_t pid;
} Socket;

uint32_t GetExtendedTcpTable(void *pTcpTable, int32_t *pdwSize, int32_t bOrder, int32_t ulAf,
    int32_t TableClass, int32_t Reserved);

/* Linux TCP states (include/net/tcp_states.h) to MIB_TCP_STATE. */
static uint32_t MibState(unsigned linuxState)
{
    switch (linuxState)
    {
        case 1: return 5;   /* ESTABLISHED -> MIB_TCP_STATE_ESTAB */
        case 2: return 3;   /* SYN_SENT */
        case 3: return 4;   /* SYN_RECV -> SYN_RCVD */
        case 4: return 6;   /* FIN_WAIT1 */
        case 5: return 7;   /* FIN_WAIT2 */
        case 6: return 11;  /* TIME_WAIT */
        case 7: return 1;   /* CLOSE -> CLOSED */
        case 8: return 8;   /* CLOSE_WAIT */
        case 9: return 10;  /* LAST_ACK */
        case 10: return 2;  /* LISTEN */
        case 11: return 9;  /* CLOSING */
        case 12: return 4;  /* NEW_SYN_RECV -> SYN_RCVD */
        default: return 1;
    }
}

/* Parses "HHHHHHHH[HHHHHHHH...]:PPPP": words hex-printed from the kernel's native u32s. */
static int ParseEndpoint(const char *text, int words, uint32_t *addr, unsigned *port)
{
    char word[9];
    for (int i = 0; i < words; i++)
    {
        memcpy(word, text + i * 8, 8);
        word[8] = '\0';
        char *end;
        addr[i] = (uint32_t)strtoul(word, &end, 16);
        if (end != word + 8) return 0;
    }
    if (text[words * 8] != ':') return 0;
    char *end;
    unsigned long p = strtoul(text + words * 8 + 1, &end, 16);
    if (end == text + words * 8 + 1 || p > 0xFFFF) return 0;
    *port = (unsigned)p;
    return 1;
}

/* Reads every socket of one family. A missing file (no IPv6 in the kernel) is an empty table. */
static int ReadSockets(int ipv6, Socket **out, size_t *count)
{
    *out = NULL;
    *count = 0;
    FILE *f = fopen(ipv6 ? "/proc/net/tcp6" : "/proc/net/tcp", "r");
    if (f == NULL) return errno == ENOENT ? 0 : -1;

    int words = ipv6 ? 4 : 1;
    size_t capacity = 0;
    char line[512];
    int header = 1;
    while (fgets(line, sizeof line, f) != NULL)
    {
        if (header) { header = 0; continue; }
        char local[40], remote[40];
        unsigned state;
        unsigned long inode;
        /* sl local rem st tx:rx tr:when retrnsmt uid timeout inode */
        if (sscanf(line, " %*[^:]: %39s %39s %x %*s %*s %*s %*s %*s %lu", local, remote, &state, &inode) != 4)
            continue;
        Socket s;
        memset(&s, 0, sizeof s);
        if (!ParseEndpoint(local, words, s.local, &s.localPort)) continue;
        if (!ParseEndpoint(remote, words, s.remote, &s.remotePort)) continue;
        s.state = state;
        s.inode = inode;
        if (*count == capacity)
        {
            size_t grown = capacity == 0 ? 64 : capacity * 2;
            Socket *bigger = realloc(*out, grown * sizeof(Socket));
            if (bigger == NULL) { free(*out); *out = NULL; fclose(f); return -2; }
            *out = bigger;
            capacity = grown;
        }
        (*out)[(*count)++] = s;
    }
    fclose(f);
    return 0;
}

/* Fills each socket's pid from the /proc/<pid>/fd links that name its inode. */
static void FindOwners(Socket *sockets, size_t count)
{
    DIR *proc = opendir("/proc");
    if (proc == NULL) return;
    struct dirent *p;
    while ((p = readdir(proc)) != NULL)
    {
        char *end;
        unsigned long pid = strtoul(p->d_name, &end, 10);
        if (*end != '\0' || pid == 0) continue;

        char dirPath[64];
        snprintf(dirPath, sizeof dirPath, "/proc/%lu/fd", pid);
        DIR *fds = opendir(dirPath);
        if (fds == NULL) continue;
        struct dirent *fd;
        while ((fd = readdir(fds)) != NULL)
        {
            if (fd->d_name[0] == '.') continue;
            char linkPath[320], target[64];
            snprintf(linkPath, sizeof linkPath, "%s/%s", dirPath, fd->d_name);
            ssize_t n = readlink(linkPath, target, sizeof target - 1);
            if (n <= 0) continue;
            target[n] = '\0';
            unsigned long inode;
            if (sscanf(target, "socket:[%lu]", &inode) != 1 || inode == 0) continue;
            for (size_t i = 0; i < count; i++)
            {
                if (sockets[i].inode == inode && sockets[i].pid == 0) sockets[i].pid = (uint32_t)pid;
            }
        }
        closedir(fds);
    }
    closedir(proc);
}

uint32_t GetExtendedTcpTable(void *pTcpTable, int32_t *pdwSize, int32_t bOrder, int32_t ulAf,
    int32_t TableClass, int32_t Reserved)
{
    (void)bOrder;
    if (pdwSize == NULL || Reserved != 0 || TableClass != TCP_TABLE_OWNER_PID_ALL) return ERROR_INVALID_PARAMETER;
    if (ulAf != WIN_AF_INET && ulAf != WIN_AF_INET6) return ERROR_INVALID_PARAMETER;
    int ipv6 = ulAf == WIN_AF_INET6;

    Socket *sockets;
    size_t count;
    int rc = ReadSockets(ipv6, &sockets, &count);
    if (rc != 0) return rc == -2 ? ERROR_NOT_ENOUGH_MEMORY : ERROR_GEN_FAILURE;

    size_t rowSize = ipv6 ? sizeof(MIB_TCP6ROW_OWNER_PID) : sizeof(MIB_TCPROW_OWNER_PID);
    size_t needed = 4 + count * rowSize;
    if (needed > INT32_MAX) { free(sockets); return ERROR_NOT_ENOUGH_MEMORY; }
    if (pTcpTable == NULL || *pdwSize < 0 || (size_t)*pdwSize < needed)
    {
        // Room for connections opened between this size query and the caller's next call, which
        // reads the table without asking again.
        size_t roomy = needed + 64 * rowSize;
        *pdwSize = (int32_t)(roomy > INT32_MAX ? needed : roomy);
        free(sockets);
        return ERROR_INSUFFICIENT_BUFFER;
    }

    FindOwners(sockets, count);
    unsigned char *table = pTcpTable;
    uint32_t rows = (uint32_t)count;
    memcpy(table, &rows, 4);
    for (size_t i = 0; i < count; i++)
    {
        const Socket *s = &sockets[i];
        unsigned char *at = table + 4 + i * rowSize;
        if (ipv6)
        {
            MIB_TCP6ROW_OWNER_PID row;
            memset(&row, 0, sizeof row);
            /* The kernel prints the native words, so storing them back gives network byte order. */
            memcpy(row.ucLocalAddr, s->local, 16);
            memcpy(row.ucRemoteAddr, s->remote, 16);
            row.dwLocalPort = htons((uint16_t)s->localPort);
            row.dwRemotePort = htons((uint16_t)s->remotePort);
            row.dwState = MibState(s->state);
            row.dwOwningPid = s->pid;
            memcpy(at, &row, sizeof row);
        }
        else
        {
            MIB_TCPROW_OWNER_PID row;
            row.dwState = MibState(s->state);
            row.dwLocalAddr = s->local[0];
            row.dwLocalPort = htons((uint16_t)s->localPort);
            row.dwRemoteAddr = s->remote[0];
            row.dwRemotePort = htons((uint16_t)s->remotePort);
            row.dwOwningPid = s->pid;
            memcpy(at, &row, sizeof row);
        }
    }
    free(sockets);
    return NO_ERROR;
}
