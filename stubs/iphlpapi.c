/* Stand-in for Windows' iphlpapi.dll (outside code): GetExtendedTcpTable for IPv4 listeners with
   their owner PIDs (TCP_TABLE_OWNER_PID_LISTENER), read from /proc/net/tcp and /proc/<pid>/fd.
   Rows are 24 bytes: state, local address, local port (network byte order), remote address,
   remote port, owner PID; the table starts with the row count. The build makes libiphlpapi.so. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static int owner(unsigned long inode) {
    char want[64], path[300], link[64]; struct dirent *p, *f; DIR *procs = opendir("/proc"); int pid = 0;
    snprintf(want, sizeof want, "socket:[%lu]", inode);
    while (procs && !pid && (p = readdir(procs))) {
        if (!atoi(p->d_name)) continue;
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name); DIR *fds = opendir(path);
        while (fds && !pid && (f = readdir(fds))) {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, f->d_name);
            ssize_t n = readlink(path, link, sizeof link - 1);
            if (n > 0) { link[n] = 0; if (!strcmp(link, want)) pid = atoi(p->d_name); }
        }
        if (fds) closedir(fds);
    }
    if (procs) closedir(procs);
    return pid;
}

unsigned int GetExtendedTcpTable(void *table, int *size, int order, int family, int tableClass, int reserved) {
    unsigned int rows[1024][6]; unsigned int count = 0, address, port, state; unsigned long inode; char line[512];
    (void)order; (void)reserved;
    if (family != 2 || tableClass != 3) return 87; /* ERROR_INVALID_PARAMETER */
    FILE *tcp = fopen("/proc/net/tcp", "r"); if (!tcp) return 1;
    fgets(line, sizeof line, tcp);
    while (count < 1024 && fgets(line, sizeof line, tcp)) {
        if (sscanf(line, " %*d: %x:%x %*x:%*x %x %*x:%*x %*x:%*x %*x %*d %*d %lu", &address, &port, &state, &inode) != 4 || state != 0x0A) continue;
        unsigned int network = ((port & 0xFF) << 8) | (port >> 8);
        unsigned int row[6] = { 2 /* MIB_TCP_STATE_LISTEN */, address, network, 0, 0, (unsigned int)owner(inode) };
        memcpy(rows[count++], row, sizeof row);
    }
    fclose(tcp);
    int needed = 4 + count * 24;
    if (!table || *size < needed) { *size = needed; return 122; /* ERROR_INSUFFICIENT_BUFFER */ }
    memcpy(table, &count, 4); memcpy((char *)table + 4, rows, count * 24); *size = needed;
    return 0;
}
