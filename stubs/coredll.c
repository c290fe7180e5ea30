/* Stand-in for Windows CE's coredll.dll: the five calls that HostRemote's PowerModel imports (battery status, system
 * power state, the backlight driver BKL1: and the power manager PMC1:). Built as libcoredll.so, which Mono finds for
 * [DllImport("coredll")] and [DllImport("coredll.dll")] through LD_LIBRARY_PATH.
 * The device is the text file named by COREDLL_STATE. Lines "ACLineStatus 1", "BatteryLifePercent 80",
 * "BackupBatteryLifePercent 60" give the battery (no file: the status calls return 0), and each call appends what was
 * asked of the device: "SetSystemPowerState <flags>", "BKL1: <brightness on mains> <enabled> <brightness on battery>
 * <enabled>", "PMC1: <device> <power state>". */
#include <stdarg.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
	uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, Reserved1;
	uint32_t BatteryLifeTime, BatteryFullLifeTime;
	uint8_t Reserved2, BackupBatteryFlag, BackupBatteryLifePercent, Reserved3;
	uint32_t BackupBatteryLifeTime, BackupBatteryFullLifeTime;
	/* SYSTEM_POWER_STATUS_EX ends here */
	uint32_t BatteryVoltage, BatteryCurrent, BatteryAverageCurrent, BatteryAverageInterval, BatterymAHourConsumed,
		BatteryTemperature, BackupBatteryVoltage;
	uint8_t BatteryChemistry;
} SYSTEM_POWER_STATUS_EX2;

typedef struct {
	int32_t dwBrightness_ExPower;
	uint8_t fEnable_ExPower;
	int32_t dwBrightness_Battery;
	uint8_t fEnable_Battery;
} BKL_SETTINGS_INFO;

typedef struct {
	int32_t dev, power_state;
} PMC_DEV_INFO;

#define BKL1 ((void *)1)
#define PMC1 ((void *)2)
#define INVALID_HANDLE_VALUE ((void *)-1)

static uint32_t read_state(void *ps, uint32_t size)
{
	const char *path = getenv("COREDLL_STATE");
	FILE *f = path ? fopen(path, "r") : NULL;
	SYSTEM_POWER_STATUS_EX2 s = {0};
	char line[256], key[64];
	unsigned value;

	if (!f)
		return 0;
	while (fgets(line, sizeof line, f))
		if (sscanf(line, "%63s %u", key, &value) == 2) {
			if (!strcmp(key, "ACLineStatus"))
				s.ACLineStatus = value;
			else if (!strcmp(key, "BatteryLifePercent"))
				s.BatteryLifePercent = value;
			else if (!strcmp(key, "BackupBatteryLifePercent"))
				s.BackupBatteryLifePercent = value;
		}
	fclose(f);
	memcpy(ps, &s, size);
	return size;
}

static void record(const char *format, ...)
{
	const char *path = getenv("COREDLL_STATE");
	FILE *f = path ? fopen(path, "a") : NULL;
	va_list args;

	if (!f)
		return;
	va_start(args, format);
	vfprintf(f, format, args);
	va_end(args);
	fclose(f);
}

uint32_t GetSystemPowerStatusEx2(void *ps, uint32_t len, int32_t update)
{
	return read_state(ps, len < sizeof(SYSTEM_POWER_STATUS_EX2) ? len : sizeof(SYSTEM_POWER_STATUS_EX2));
}

uint32_t GetSystemPowerStatusEx(void *ps, int32_t update)
{
	return read_state(ps, offsetof(SYSTEM_POWER_STATUS_EX2, BatteryVoltage));
}

int32_t SetSystemPowerState(const char *state, int32_t flags, int32_t options)
{
	record("SetSystemPowerState %d\n", flags);
	return 0;
}

void *CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags,
	void *template)
{
	if (!strcmp(name, "BKL1:"))
		return BKL1;
	if (!strcmp(name, "PMC1:"))
		return PMC1;
	return INVALID_HANDLE_VALUE;
}

int32_t DeviceIoControl(void *device, int32_t code, void *in, int32_t inSize, int32_t *out, int32_t outSize,
	int32_t *returned, void *overlapped)
{
	if (device == BKL1) {
		BKL_SETTINGS_INFO *b = in;
		record("BKL1: %d %d %d %d\n", b->dwBrightness_ExPower, b->fEnable_ExPower, b->dwBrightness_Battery,
			b->fEnable_Battery);
	} else if (device == PMC1) {
		PMC_DEV_INFO *p = in;
		record("PMC1: %d %d\n", p->dev, p->power_state);
	} else
		return 0;
	return 1;
}

int32_t CloseHandle(void *device)
{
	return 1;
}
