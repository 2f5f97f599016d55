/*
 * Stand-in for HP's native discovery library hpzjcd01.dll: finds a device by its MAC address in the
 * host's neighbour table (the format of /proc/net/arp), read from the file that the environment
 * variable HPZJCD01_NEIGHBOURS names (default /proc/net/arp). Only the four calls that
 * DiscoverDevice makes are here.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* the values of DiscoverDevice's SDIERR that are answered here */
#define SDI_SUCCESS 0
#define SDI_GENERAL_ERROR 3
#define SDI_INVALID_INDEX 5
#define SDI_NOT_CONFIGURED_IP 12
#define SDI_NOT_ENOUGH_CHAR_SPACE 17
#define SDI_NO_V6_ADDRESSES 33

#define MAX_TEXT 4096

static int numDevices;
static char ipv4Address[64];
static char ipv6Addresses[MAX_TEXT];
static unsigned numIPv6Addresses;

/* the MAC's hex digits in lower case, without ':' or '-' */
static void normalizeMac(const char *mac, char *out, size_t size)
{
    size_t n = 0;
    for (; *mac != '\0' && n + 1 < size; mac++)
    {
        if (*mac != ':' && *mac != '-')
        {
            out[n++] = (char)tolower((unsigned char)*mac);
        }
    }
    out[n] = '\0';
}

int SDI_discoverMAC(const char *addr, const char *modelFilter, void *pDiscoveryCallback, void *pPrivateData)
{
    const char *path = getenv("HPZJCD01_NEIGHBOURS");
    char wanted[64], found[64], line[512], ip[256], hwType[64], flags[64], mac[128];
    FILE *table;

    (void)modelFilter;
    (void)pDiscoveryCallback;
    (void)pPrivateData;

    numDevices = 0;
    ipv4Address[0] = '\0';
    ipv6Addresses[0] = '\0';
    numIPv6Addresses = 0;

    table = fopen((path != NULL && *path != '\0') ? path : "/proc/net/arp", "r");
    if (table == NULL)
    {
        return SDI_GENERAL_ERROR;
    }

    normalizeMac(addr, wanted, sizeof(wanted));
    /* the first line holds the column names */
    if (fgets(line, sizeof(line), table) != NULL)
    {
        while (fgets(line, sizeof(line), table) != NULL)
        {
            if (sscanf(line, "%255s %63s %63s %127s", ip, hwType, flags, mac) != 4)
            {
                continue;
            }
            normalizeMac(mac, found, sizeof(found));
            if (wanted[0] == '\0' || strcmp(wanted, found) != 0)
            {
                continue;
            }
            numDevices = 1;
            if (strchr(ip, ':') == NULL)
            {
                if (ipv4Address[0] == '\0' && strlen(ip) < sizeof(ipv4Address))
                {
                    strcpy(ipv4Address, ip);
                }
            }
            else if (strlen(ipv6Addresses) + strlen(ip) + 2 <= sizeof(ipv6Addresses))
            {
                if (numIPv6Addresses > 0)
                {
                    strcat(ipv6Addresses, " ");
                }
                strcat(ipv6Addresses, ip);
                numIPv6Addresses++;
            }
        }
    }
    fclose(table);
    return SDI_SUCCESS;
}

int SDI_getNumDiscoveredDevices(int *pNumDevices)
{
    *pNumDevices = numDevices;
    return SDI_SUCCESS;
}

/* copies text into buf; a null buf only asks for the size, which counts the closing NUL */
static int copyText(const char *text, char *buf, unsigned bufSize, unsigned *size)
{
    *size = (unsigned)strlen(text) + 1;
    if (buf == NULL)
    {
        return SDI_SUCCESS;
    }
    if (bufSize < *size)
    {
        return SDI_NOT_ENOUGH_CHAR_SPACE;
    }
    memcpy(buf, text, *size);
    return SDI_SUCCESS;
}

int SDI_getIPAddress(int iDeviceIndex, char *addr, unsigned bufSize, unsigned *sizeCopied)
{
    *sizeCopied = 0;
    if (iDeviceIndex < 0 || iDeviceIndex >= numDevices)
    {
        return SDI_INVALID_INDEX;
    }
    if (ipv4Address[0] == '\0')
    {
        return SDI_NOT_CONFIGURED_IP;
    }
    return copyText(ipv4Address, addr, bufSize, sizeCopied);
}

int SDI_getIPv6Addresses(int iDeviceIndex, char *addrList, unsigned bufSize, unsigned *numAddresses, unsigned *numCopied)
{
    *numAddresses = 0;
    *numCopied = 0;
    if (iDeviceIndex < 0 || iDeviceIndex >= numDevices)
    {
        return SDI_INVALID_INDEX;
    }
    if (numIPv6Addresses == 0)
    {
        return SDI_NO_V6_ADDRESSES;
    }
    *numAddresses = numIPv6Addresses;
    return copyText(ipv6Addresses, addrList, bufSize, numCopied);
}
