/*
 * Stand-in for the AV module driver Talteto++avmodule.dll, which is Windows-only and talks to
 * HomePlug AV powerline modules over PCAP. Built as libTalteto++avmodule.so, which Mono loads for
 * DllImport("Talteto++avmodule.dll"). The modules are read from a text file instead of the network
 * (its path in AVMODULES, else avmodules.txt), one module a line:
 *   local|remote MAC NIC version manufacturing text
 * and an NMK handed to a module is appended to a log file (AVMODULE_LOG, else avmodule.log).
 */

#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/sha.h>

#define AV_EOK 0
#define AV_ENODEV 1
#define AV_EFAULT 2
#define ADDR_SIZE 6
#define NMK_SIZE 16
#define MAX_MODULES 64

struct module {
	int32_t local;
	uint8_t mac[ADDR_SIZE];
	uint8_t nic[ADDR_SIZE];
	char version[64];
	char manufacturing[256];
};

static struct module modules[MAX_MODULES];
static uint32_t count;

static const char *setting(const char *name, const char *otherwise)
{
	const char *value = getenv(name);
	return value != NULL && *value != '\0' ? value : otherwise;
}

static int parse_addr(const char *text, uint8_t *addr)
{
	unsigned int b[ADDR_SIZE];
	int i;

	if (sscanf(text, "%2x:%2x:%2x:%2x:%2x:%2x", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5]) != ADDR_SIZE)
		return 0;
	for (i = 0; i < ADDR_SIZE; i++)
		addr[i] = (uint8_t)b[i];
	return 1;
}

uint32_t AvCollect(void)
{
	char line[512], kind[16], mac[32], nic[32];
	FILE *file = fopen(setting("AVMODULES", "avmodules.txt"), "r");

	count = 0;
	if (file == NULL)
		return 0;
	while (count < MAX_MODULES && fgets(line, sizeof line, file) != NULL) {
		struct module *m = &modules[count];
		int end = -1;

		line[strcspn(line, "\r\n")] = '\0';
		if (sscanf(line, "%15s %31s %31s %63s %n", kind, mac, nic, m->version, &end) < 4
			|| (strcmp(kind, "local") != 0 && strcmp(kind, "remote") != 0)
			|| !parse_addr(mac, m->mac) || !parse_addr(nic, m->nic))
			continue;
		m->local = strcmp(kind, "local") == 0;
		snprintf(m->manufacturing, sizeof m->manufacturing, "%s", end < 0 ? "" : line + end);
		count++;
	}
	fclose(file);
	return count;
}

int32_t AvGetModule(uint32_t idx, int32_t *local, const uint8_t **mac, const uint8_t **nic,
	const char **version, const char **manufacturing)
{
	if (idx >= count)
		return AV_EFAULT;
	*local = modules[idx].local;
	*mac = modules[idx].mac;
	*nic = modules[idx].nic;
	*version = modules[idx].version;
	*manufacturing = modules[idx].manufacturing;
	return AV_EOK;
}

int32_t AvSetLocalNmk(const uint8_t *mac, const uint8_t *key)
{
	uint32_t idx;
	int i;
	FILE *log;

	for (idx = 0; idx < count; idx++)
		if (modules[idx].local && memcmp(modules[idx].mac, mac, ADDR_SIZE) == 0)
			break;
	if (idx == count)
		return AV_ENODEV;

	log = fopen(setting("AVMODULE_LOG", "avmodule.log"), "a");
	if (log == NULL)
		return AV_EFAULT;
	fprintf(log, "%02x:%02x:%02x:%02x:%02x:%02x ", mac[0], mac[1], mac[2], mac[3], mac[4], mac[5]);
	for (i = 0; i < NMK_SIZE; i++)
		fprintf(log, "%02X", key[i]);
	fprintf(log, "\n");
	fclose(log);
	return AV_EOK;
}

/* HomePlug AV: PBKDF1 over SHA-256 with a fixed salt, 1000 hashes, the first 16 bytes kept. */
int32_t AvSetLocalNmkFromPassword(const uint8_t *mac, const char *password)
{
	static const uint8_t salt[] = { 0x08, 0x85, 0x6D, 0xAF, 0x7C, 0xF5, 0x81, 0x86 };
	uint8_t digest[SHA256_DIGEST_LENGTH];
	size_t length = strlen(password);
	uint8_t *data = malloc(length + sizeof salt);
	int i;

	if (data == NULL)
		return AV_EFAULT;
	memcpy(data, password, length);
	memcpy(data + length, salt, sizeof salt);
	SHA256(data, length + sizeof salt, digest);
	free(data);
	for (i = 1; i < 1000; i++)
		SHA256(digest, sizeof digest, digest);
	return AvSetLocalNmk(mac, digest);
}

const char *AvErrorText(int rc)
{
	switch (rc) {
	case AV_EOK:
		return "No error.";
	case AV_ENODEV:
		return "No such device.";
	case AV_EFAULT:
		return "Bad address.";
	default:
		return "Unknown error.";
	}
}
