/*
 * Stand-in for the driver package's NetCfgLib.dll (Windows' network configuration, INetCfg) and
 * for the PPFlt device that the installed driver creates, neither of which exists here. Built as
 * a Linux shared library literally named NetCfgLib.dll, which Mono loads from beside the program;
 * kernel32's CreateFile reaches it through the <dllmap> in stubs/mono-config (MONO_CONFIG).
 *
 * State lives in the folder named by STANDIN_STATE (default /tmp/ipprotector-standins):
 *   netcfg.lock         the write lock: the id of the process that holds it (a lock whose
 *                       process has ended is free again, as a COM lock dies with its process)
 *   netcfg/<component>  one line per installed INF: "driver <inf>" when the INF installs a
 *                       service binary (the driver that creates the device), else "inf <inf>"
 * CreateFile("\\.\\PPFlt") opens only while pp_ppflt is recorded with a driver INF.
 */
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define S_OK 0x0u
#define S_FALSE 0x1u
#define E_FILE_NOT_FOUND 0x80070002u          /* HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND) */
#define E_INVALIDARG 0x80070057u
#define NETCFG_E_NOT_INITIALIZED 0x8004A021u
#define NETCFG_E_NO_WRITE_LOCK 0x8004A024u
#define INVALID_HANDLE_VALUE ((intptr_t)-1)

static void state_path(char *path, size_t size, const char *name)
{
	const char *dir = getenv("STANDIN_STATE");
	snprintf(path, size, "%s/%s", dir && *dir ? dir : "/tmp/ipprotector-standins", name);
}

static void record_path(char *path, size_t size, const char *component)
{
	char name[512];
	snprintf(name, sizeof name, "netcfg/%s", component);
	state_path(path, size, name);
}

/* The process that holds the write lock, 0 when it is free. */
static pid_t lock_holder(void)
{
	char path[1024];
	long pid = 0;
	FILE *f;
	state_path(path, sizeof path, "netcfg.lock");
	if (!(f = fopen(path, "r")))
		return 0;
	if (fscanf(f, "%ld", &pid) != 1)
		pid = 0;
	fclose(f);
	return pid > 0 && (kill((pid_t)pid, 0) == 0 || errno == EPERM) ? (pid_t)pid : 0;
}

uint32_t HrGetINetCfg(int fGetWriteLock, const char *lpszAppName)
{
	char path[1024];
	FILE *f;
	if (!fGetWriteLock)
		return S_OK;
	if (lock_holder())
		return NETCFG_E_NO_WRITE_LOCK;
	state_path(path, sizeof path, "");
	mkdir(path, 0755);
	state_path(path, sizeof path, "netcfg");
	mkdir(path, 0755);
	state_path(path, sizeof path, "netcfg.lock");
	if (!(f = fopen(path, "w")))
		return NETCFG_E_NO_WRITE_LOCK;
	fprintf(f, "%ld %s\n", (long)getpid(), lpszAppName ? lpszAppName : "");
	fclose(f);
	return S_OK;
}

uint32_t HrReleaseINetCfg(int fHasWriteLock)
{
	char path[1024];
	if (!fHasWriteLock)
		return S_OK;
	if (lock_holder() != getpid())
		return NETCFG_E_NOT_INITIALIZED;
	state_path(path, sizeof path, "netcfg.lock");
	unlink(path);
	return S_OK;
}

uint32_t HrInstallNetComponent(const char *szComponentId, const void *pguidClass, const char *lpszInfFullPath)
{
	char path[1024], line[1024], inf_path[1024], *c;
	int driver = 0;
	FILE *inf, *record;
	if (!szComponentId || !*szComponentId || !pguidClass || !lpszInfFullPath)
		return E_INVALIDARG;
	if (lock_holder() != getpid())
		return NETCFG_E_NO_WRITE_LOCK;
	/* The path is written the Windows way: a backslash separates folders too. */
	snprintf(inf_path, sizeof inf_path, "%s", lpszInfFullPath);
	for (c = inf_path; *c; c++)
		if (*c == '\\')
			*c = '/';
	if (!(inf = fopen(inf_path, "r")))
		return E_FILE_NOT_FOUND;
	while (fgets(line, sizeof line, inf))
		if (strstr(line, "ServiceBinary"))
			driver = 1;
	fclose(inf);

	record_path(path, sizeof path, szComponentId);
	if (!(record = fopen(path, "a")))
		return E_INVALIDARG;
	fprintf(record, "%s %s\n", driver ? "driver" : "inf", inf_path);
	fclose(record);
	return S_OK;
}

uint32_t HrUninstallNetComponent(const char *szComponentId)
{
	char path[1024];
	if (!szComponentId || !*szComponentId)
		return E_INVALIDARG;
	if (lock_holder() != getpid())
		return NETCFG_E_NO_WRITE_LOCK;
	record_path(path, sizeof path, szComponentId);
	return unlink(path) == 0 ? S_OK : S_FALSE;
}

/* kernel32 CreateFile, for the PPFlt device name exactly as PPDriver passes it. */
intptr_t CreateFile(const char *lpFileName, uint32_t dwDesiredAccess, uint32_t dwShareMode, void *securityAttributes,
	uint32_t dwCreationDisposition, uint32_t dwFlagsAndAttributes, void *hTemplateFile)
{
	char path[1024], line[1024];
	int installed = 0;
	FILE *record;
	if (!lpFileName || strcmp(lpFileName, "\\\\.\\\\PPFlt") != 0)
		return INVALID_HANDLE_VALUE;
	record_path(path, sizeof path, "pp_ppflt");
	if (!(record = fopen(path, "r")))
		return INVALID_HANDLE_VALUE;
	while (fgets(line, sizeof line, record))
		if (strncmp(line, "driver ", 7) == 0)
			installed = 1;
	fclose(record);
	return installed ? (intptr_t)open(path, O_RDONLY) : INVALID_HANDLE_VALUE;
}
