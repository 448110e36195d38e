/*
 * Stand-in for the macOS native helper library "dalrivik" that Networking.cs imports: only the two
 * functions the code calls, read from Linux's /proc and /sys.
 *   osx_get_arp_ips: the IPv4 neighbours with a resolved hardware address (/proc/net/arp), 4 bytes
 *     each in network order into outbuf (room for 1000); returns their count.
 *   osx_get_mac_address: the MAC ("xx:xx:xx:xx:xx:xx") of the non-loopback interface with the
 *     lowest index (/sys/class/net), in a malloc'd string (Marshal.FreeHGlobal frees it), or NULL.
 */
#include <arpa/inet.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int osx_get_arp_ips(unsigned char *outbuf)
{
    FILE *f = fopen("/proc/net/arp", "r");
    char line[512], ip[64];
    unsigned int flags;
    int count = 0;
    struct in_addr a;

    if (!f)
        return 0;
    fgets(line, sizeof line, f); /* header */
    while (count < 1000 && fgets(line, sizeof line, f)) {
        /* ATF_COM (0x2): the neighbour's hardware address is known */
        if (sscanf(line, "%63s %*x %x", ip, &flags) == 2 && (flags & 0x2) && inet_pton(AF_INET, ip, &a) == 1)
            memcpy(outbuf + 4 * count++, &a.s_addr, 4);
    }
    fclose(f);
    return count;
}

static int read_line(const char *iface, const char *name, char *buf, int size)
{
    char path[512];
    FILE *f;
    int ok;

    snprintf(path, sizeof path, "/sys/class/net/%s/%s", iface, name);
    if (!(f = fopen(path, "r")))
        return 0;
    ok = fgets(buf, size, f) != NULL;
    fclose(f);
    buf[strcspn(buf, "\n")] = 0;
    return ok;
}

char *osx_get_mac_address(void)
{
    DIR *d = opendir("/sys/class/net");
    struct dirent *e;
    char buf[64], best[64] = "";
    int bestindex = 0;

    if (!d)
        return NULL;
    while ((e = readdir(d))) {
        if (e->d_name[0] == '.' || !read_line(e->d_name, "address", buf, sizeof buf)
            || strlen(buf) != 17 || !strcmp(buf, "00:00:00:00:00:00"))
            continue;
        char idx[32];
        int index = read_line(e->d_name, "ifindex", idx, sizeof idx) ? atoi(idx) : 0;
        if (index > 0 && (!bestindex || index < bestindex)) {
            bestindex = index;
            strcpy(best, buf);
        }
    }
    closedir(d);
    return best[0] ? strdup(best) : NULL;
}
