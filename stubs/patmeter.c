/*
 * Stand-in for the PAT meter on its serial line: patmeter LINK [READINGS]
 *
 * Makes a pseudo-terminal, makes LINK a symlink to its slave side (the port name the library opens) and answers on
 * the master side as ../shared/PROTOCOL.md says, until killed. It keeps the meter's mode, measurement type, process
 * status, clock and firmware image. What it measures comes from the READINGS file, one line per name, the numbers
 * in the order and units of PROTOCOL.md: MONITOR, RLN, RPE, RISO, ISUB, IPE, IDELTA, IT, S, HV (floats), IEC (one
 * line per step: IEC, UIEC, ULN, step, delay ms), RCD and RCDIEC (RE, Ia, Ta; inf for EE EE), VERSION (23 chars),
 * CALIBRATION (YYYY-MM-DD hh:mm:ss), ERROR (status error nibble), STOPERROR (the error nibble from a stop on),
 * MONITORSTATUS (process status in monitor mode) and NACK (the command letters that it refuses). A measurement
 * without a line reports no new data. A request with an unknown command, a wrong length or a wrong CRC gets a NACK.
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <math.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define IMAGE_SIZE 127488

static const char *names[] = { "MONITOR", "RLN", "RPE", "RISO", "ISUB", "IPE", "IDELTA", "IT", "S", "HV", "RCD", "RCDIEC" };

static int fd;
static char lines[64][160];
static int nlines;
static int mode, type, pstatus = 4, newdata = 1, iec, step, error = 15, monitorstatus = 15;
static time_t offset;
static unsigned char image[IMAGE_SIZE];
static int imagelen;

static unsigned short crc16(const unsigned char *data, int n)
{
	unsigned short crc = 0;
	int i, k;

	for (i = 0; i < n; i++) {
		crc ^= data[i] << 8;
		for (k = 0; k < 8; k++)
			crc = crc & 0x8000 ? (crc << 1) ^ 0x1021 : crc << 1;
	}
	return crc;
}

static void send_frame(unsigned char *frame, int n)
{
	unsigned short crc = crc16(frame, n);

	frame[n] = crc & 0xff;
	frame[n + 1] = crc >> 8;
	if (write(fd, frame, n + 2) < 0)
		perror("patmeter: write");
}

static void reply(unsigned char byte)
{
	unsigned char frame[3] = { byte };

	send_frame(frame, 1);
}

/* The text after NAME on the nth line that starts with NAME, or NULL. */
static const char *reading(const char *name, int nth)
{
	size_t len = strlen(name);
	int i;

	for (i = 0; i < nlines; i++)
		if (!strncmp(lines[i], name, len) && (lines[i][len] == ' ' || lines[i][len] == '\0') && nth-- == 0)
			return lines[i] + len;
	return NULL;
}

static int count(const char *name)
{
	int n = 0;

	while (reading(name, n))
		n++;
	return n;
}

static void pack_floats(const char *text, unsigned char *out)
{
	char *end;
	float value;
	int i;

	for (i = 0; text && i < 6; i++, text = end) {
		value = strtof(text, &end);
		if (end == text)
			break;
		memcpy(out + 4 * i, &value, 4);
	}
}

static void pack_ushort(double value, unsigned char *out)
{
	int n = isinf(value) ? 0xEEEE : (int)(value * 10000 + 0.5);

	out[0] = n & 0xff;
	out[1] = n >> 8;
}

static unsigned char bcd(int n)
{
	return (n / 10) << 4 | n % 10;
}

static int unbcd(unsigned char b)
{
	return (b >> 4) * 10 + (b & 0x0f);
}

static void send_date(const struct tm *tm)
{
	unsigned char frame[8];

	frame[0] = bcd(tm->tm_year - 100);
	frame[1] = bcd(tm->tm_mon + 1);
	frame[2] = bcd(tm->tm_mday);
	frame[3] = bcd(tm->tm_hour);
	frame[4] = bcd(tm->tm_min);
	frame[5] = bcd(tm->tm_sec);
	send_frame(frame, 6);
}

static void send_status(void)
{
	unsigned char frame[4];

	frame[0] = newdata << 7 | mode << 5 | type;
	frame[1] = error << 4 | (type ? pstatus : monitorstatus);
	send_frame(frame, 2);
	if (pstatus == 9)
		pstatus = 4;
}

static void send_measurement(void)
{
	unsigned char frame[26] = { 0 };

	if (iec) {
		pack_floats(reading("IEC", step), frame);
		step++;
		newdata = step < count("IEC");
	} else {
		pack_floats(reading(names[type], 0), frame);
		if (type == 1)
			newdata = 0;
	}
	send_frame(frame, 24);
}

/* RCD and RCDIEC: after the ACK of S, a status frame and then the result, unasked. */
static void send_rcd_result(void)
{
	unsigned char frame[26] = { 0 };
	const char *text = reading(names[type], 0);
	char *end;
	float re;

	usleep(100000);
	send_status();
	usleep(100000);
	if (text) {
		re = strtof(text, &end);
		memcpy(frame, &re, 4);
		pack_ushort(strtod(end, &end), frame + 4);
		pack_ushort(strtod(end, &end), frame + 6);
	}
	send_frame(frame, 24);
	pstatus = 4;
	newdata = 0;
}

static void answer(unsigned char *req)
{
	unsigned char frame[32];
	struct tm tm = { 0 };
	time_t now;

	if (reading("NACK", 0) && strchr(reading("NACK", 0), req[0])) {
		reply('!');
		return;
	}
	switch (req[0]) {
	case 's':
		send_status();
		return;
	case 'W':
		memset(frame, '0', 23);
		if (reading("VERSION", 0))
			memcpy(frame, reading("VERSION", 0) + 1, strnlen(reading("VERSION", 0) + 1, 23));
		send_frame(frame, 23);
		return;
	case 'R':
		now = time(NULL) + offset;
		send_date(localtime(&now));
		return;
	case 'T':
		if (reading("CALIBRATION", 0))
			sscanf(reading("CALIBRATION", 0), "%d-%d-%d %d:%d:%d", &tm.tm_year, &tm.tm_mon, &tm.tm_mday,
			       &tm.tm_hour, &tm.tm_min, &tm.tm_sec);
		tm.tm_year -= 1900;
		tm.tm_mon -= 1;
		send_date(&tm);
		return;
	case 'r':
		tm.tm_year = unbcd(req[1]) + 100;
		tm.tm_mon = unbcd(req[2]) - 1;
		tm.tm_mday = unbcd(req[3]);
		tm.tm_hour = unbcd(req[4]);
		tm.tm_min = unbcd(req[5]);
		tm.tm_sec = unbcd(req[6]);
		tm.tm_isdst = -1;
		offset = mktime(&tm) - time(NULL);
		break;
	case 'P':
		type = req[1] & 0x0f;
		iec = type == 1 && req[3] == 0x02;
		pstatus = 4;
		newdata = 0;
		break;
	case 'S':
		if (!type) {
			reply('!');
			return;
		}
		pstatus = 7;
		newdata = reading(iec ? "IEC" : names[type], 0) != NULL;
		step = 0;
		if (type >= 10) {
			reply(0x06);
			send_rcd_result();
			return;
		}
		break;
	case 'e':
		send_measurement();
		return;
	case 'h':
		pstatus = 9;
		newdata = 0;
		if (reading("STOPERROR", 0))
			error = atoi(reading("STOPERROR", 0)) & 0x0f;
		break;
	case 'x':
		if (req[1] > 3) {
			reply('!');
			return;
		}
		mode = req[1];
		break;
	case 'V':
		if (mode != 3) {
			reply('!');
			return;
		}
		imagelen = 0;
		break;
	case 'F':
		if (mode != 3 || imagelen == IMAGE_SIZE) {
			reply('!');
			return;
		}
		memcpy(image + imagelen, req + 1, 512);
		imagelen += 512;
		break;
	case 'Z':
		if (mode != 3 || crc16(image, imagelen) != (req[1] | req[2] << 8)) {
			reply('!');
			return;
		}
		mode = 0;
		break;
	}
	reply(0x06);
}

static int request_length(unsigned char command)
{
	switch (command) {
	case 's': case 'W': case 'R': case 'T': case 'S': case 'e': case 'h': case 'V':
		return 3;
	case 'x':
		return 4;
	case 'Z':
		return 5;
	case 'r':
		return 9;
	case 'P':
		return 11;
	case 'F':
		return 515;
	}
	return 0;
}

int main(int argc, char **argv)
{
	unsigned char req[1024];
	struct termios tio;
	FILE *file;
	int slave, n, want;
	ssize_t r;
	struct pollfd pfd;

	if (argc < 2) {
		fprintf(stderr, "usage: patmeter LINK [READINGS]\n");
		return 2;
	}
	if (argc > 2) {
		file = fopen(argv[2], "r");
		if (!file) {
			perror(argv[2]);
			return 1;
		}
		while (nlines < 64 && fgets(lines[nlines], sizeof lines[0], file)) {
			lines[nlines][strcspn(lines[nlines], "\r\n")] = '\0';
			nlines++;
		}
		fclose(file);
		if (reading("ERROR", 0))
			error = atoi(reading("ERROR", 0)) & 0x0f;
		if (reading("MONITORSTATUS", 0))
			monitorstatus = atoi(reading("MONITORSTATUS", 0)) & 0x0f;
	}

	fd = posix_openpt(O_RDWR | O_NOCTTY);
	if (fd < 0 || grantpt(fd) || unlockpt(fd)) {
		perror("patmeter: pty");
		return 1;
	}
	/* Keep the slave open so that the master stays usable while the library closes and reopens the port. */
	slave = open(ptsname(fd), O_RDWR | O_NOCTTY);
	tcgetattr(slave, &tio);
	cfmakeraw(&tio);
	tcsetattr(slave, TCSANOW, &tio);
	unlink(argv[1]);
	if (slave < 0 || symlink(ptsname(fd), argv[1])) {
		perror(argv[1]);
		return 1;
	}

	pfd.fd = fd;
	pfd.events = POLLIN;
	for (;;) {
		/* A request ends at its command's length, or when the line stays quiet for 100 ms. */
		n = 0;
		want = 0;
		while (n < (int)sizeof req && (!want || n < want)) {
			if (poll(&pfd, 1, n ? 100 : -1) == 0)
				break;
			r = read(fd, req + n, sizeof req - n);
			if (r <= 0) {
				usleep(10000);
				continue;
			}
			n += r;
			want = request_length(req[0]);
		}
		if (!want || n != want || crc16(req, n - 2) != (req[n - 2] | req[n - 1] << 8))
			reply('!');
		else
			answer(req);
	}
}
