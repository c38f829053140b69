/* Stand-in for the Windows APIs that the App calls through P/Invoke and that do not exist here:
 * winmm's waveIn capture calls, as SpeechEngine declares them, with one stand-in capture device
 * that records silence (no sound), and user32's ReleaseCapture and SendMessage for the window
 * drag, which have no effect. Mapped from winmm.dll and user32.dll in App.config. */
#include <stdint.h>
#include <string.h>
#include <stdlib.h>

#define WAVE_MAPPER 0xFFFFFFFFu
#define MMSYSERR_BADDEVICEID 2u
#define MMSYSERR_INVALHANDLE 5u
#define MMSYSERR_INVALPARAM 11u
#define WAVERR_BADFORMAT 32u
#define WAVE_FORMAT_QUERY 1u
#define WHDR_DONE 1u
#define WHDR_PREPARED 2u
#define WHDR_INQUEUE 16u

#pragma pack(push, 2)
typedef struct { uint16_t mid, pid; uint32_t version; uint16_t name[32]; uint32_t formats; uint16_t channels, reserved; } caps_t;
typedef struct { uint16_t tag, channels; uint32_t rate, bytes_per_second; uint16_t align, bits, extra; } format_t;
#pragma pack(pop)
typedef struct { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; void *next; uintptr_t reserved; } header_t;

typedef struct { int started; int count; header_t *queue[64]; } device_t;

static void put_text(uint16_t *target, uint32_t size, const char *text) {
	uint32_t i = 0;
	for (; text[i] && i + 1 < size; i++) target[i] = (uint16_t)text[i];
	if (size) target[i] = 0;
}

uint32_t waveInGetNumDevs(void) { return 1; }

uint32_t waveInGetDevCapsW(uintptr_t id, caps_t *caps, uint32_t size) {
	if (id != 0 && id != WAVE_MAPPER) return MMSYSERR_BADDEVICEID;
	if (!caps || size < sizeof(caps_t)) return MMSYSERR_INVALPARAM;
	memset(caps, 0, sizeof(caps_t));
	put_text(caps->name, 32, "Stand-in capture device");
	caps->channels = 1;
	return 0;
}

uint32_t waveInGetErrorTextW(uint32_t error, uint16_t *text, uint32_t size) {
	const char *message = error == MMSYSERR_BADDEVICEID ? "bad device id" : error == WAVERR_BADFORMAT ? "unsupported format" :
		error == MMSYSERR_INVALHANDLE ? "invalid handle" : error == MMSYSERR_INVALPARAM ? "invalid parameter" : NULL;
	if (!message || !text) return MMSYSERR_INVALPARAM;
	put_text(text, size, message);
	return 0;
}

/* The stand-in device takes 16-bit PCM at 16 kHz mono only. */
uint32_t waveInOpen(device_t **handle, uint32_t id, const format_t *format, intptr_t callback, intptr_t instance, uint32_t flags) {
	(void)callback; (void)instance;
	if (id != 0 && id != WAVE_MAPPER) return MMSYSERR_BADDEVICEID;
	if (!format || format->tag != 1 || format->bits != 16 || format->channels != 1 || format->rate != 16000) return WAVERR_BADFORMAT;
	if (flags & WAVE_FORMAT_QUERY) return 0;
	*handle = calloc(1, sizeof(device_t));
	return *handle ? 0 : MMSYSERR_INVALPARAM;
}

uint32_t waveInPrepareHeader(device_t *device, header_t *header, uint32_t size) {
	if (!device) return MMSYSERR_INVALHANDLE;
	if (!header || size < sizeof(header_t)) return MMSYSERR_INVALPARAM;
	header->flags = WHDR_PREPARED;
	return 0;
}

uint32_t waveInUnprepareHeader(device_t *device, header_t *header, uint32_t size) {
	if (!device) return MMSYSERR_INVALHANDLE;
	if (!header || size < sizeof(header_t)) return MMSYSERR_INVALPARAM;
	header->flags &= ~WHDR_PREPARED;
	return 0;
}

/* A started device fills a buffer with silence as soon as it is queued. */
static void record(header_t *header) {
	memset(header->data, 0, header->length);
	header->recorded = header->length;
	header->flags = (header->flags & ~WHDR_INQUEUE) | WHDR_DONE;
}

uint32_t waveInAddBuffer(device_t *device, header_t *header, uint32_t size) {
	if (!device) return MMSYSERR_INVALHANDLE;
	if (!header || size < sizeof(header_t) || !(header->flags & WHDR_PREPARED)) return MMSYSERR_INVALPARAM;
	header->flags = (header->flags & ~WHDR_DONE) | WHDR_INQUEUE;
	if (device->started) record(header);
	else if (device->count < 64) device->queue[device->count++] = header;
	return 0;
}

uint32_t waveInStart(device_t *device) {
	if (!device) return MMSYSERR_INVALHANDLE;
	device->started = 1;
	for (int i = 0; i < device->count; i++) record(device->queue[i]);
	device->count = 0;
	return 0;
}

uint32_t waveInReset(device_t *device) {
	if (!device) return MMSYSERR_INVALHANDLE;
	device->started = 0;
	for (int i = 0; i < device->count; i++) device->queue[i]->flags = (device->queue[i]->flags & ~WHDR_INQUEUE) | WHDR_DONE;
	device->count = 0;
	return 0;
}

uint32_t waveInClose(device_t *device) {
	if (!device) return MMSYSERR_INVALHANDLE;
	free(device);
	return 0;
}

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(void *window, uint32_t message, intptr_t wparam, intptr_t lparam) {
	(void)window; (void)message; (void)wparam; (void)lparam;
	return 0;
}
