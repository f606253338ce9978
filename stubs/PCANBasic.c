/*
 * Stand-in for PCANBasic.dll, the PEAK USB adapter's PCAN-Basic library, for hosts without the
 * device. It holds only the functions that PcanTransport imports. Each channel handle keeps its
 * initialised state; calls on a channel that is not initialised fail with a nonzero status, as the
 * library reports it (0 is success). Every written frame is looped back to the same channel's
 * receive queue, as a bus with one echoing node would; an empty queue reads as status 0x20, and
 * status reads answer a healthy bus.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#define QUEUE 1024
#define STATUS_OK 0x0u
#define STATUS_TRANSMIT_FULL 0x1u
#define STATUS_QUEUE_EMPTY 0x20u
#define STATUS_NOT_INITIALISED 0x4000000u
#define STATUS_ALREADY_INITIALISED 0x8000000u
#define STATUS_UNKNOWN_VALUE 0x10000000u

typedef struct {
    uint32_t id;
    uint8_t type, length;
    uint8_t data[8];
} Message;

typedef struct {
    uint32_t millis;
    uint16_t millis_overflow, micros;
} Timestamp;

typedef struct {
    int initialised;
    uint32_t listen_only, error_frames;
    Message queue[QUEUE];
    Timestamp times[QUEUE];
    unsigned head, count;
} Channel;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
/* USB-Bus1..8 are 0x51..0x58 and USB-Bus9..16 are 0x509..0x510, so the low byte tells them apart. */
static Channel channels[256];

static Channel *channel_of(uint16_t handle) { return &channels[handle & 0xFF]; }

uint32_t CAN_Initialize(uint16_t handle, uint16_t btr0btr1, uint8_t hw_type, uint32_t io_port, uint16_t interrupt)
{
    pthread_mutex_lock(&lock);
    Channel *channel = channel_of(handle);
    uint32_t result = channel->initialised ? STATUS_ALREADY_INITIALISED : STATUS_OK;
    if (result == STATUS_OK) { channel->initialised = 1; channel->head = channel->count = 0; }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t CAN_Uninitialize(uint16_t handle)
{
    pthread_mutex_lock(&lock);
    Channel *channel = channel_of(handle);
    uint32_t result = channel->initialised ? STATUS_OK : STATUS_NOT_INITIALISED;
    channel->initialised = 0;
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t CAN_GetStatus(uint16_t handle)
{
    pthread_mutex_lock(&lock);
    uint32_t result = channel_of(handle)->initialised ? STATUS_OK : STATUS_NOT_INITIALISED;
    pthread_mutex_unlock(&lock);
    return result;
}

/* Listen-only (8) may be set before the channel is initialised; error frames (0x20) only after. */
uint32_t CAN_SetValue(uint16_t handle, uint8_t parameter, uint32_t *value, uint32_t size)
{
    pthread_mutex_lock(&lock);
    Channel *channel = channel_of(handle);
    uint32_t result = STATUS_OK;
    if (parameter == 8) channel->listen_only = *value;
    else if (!channel->initialised) result = STATUS_NOT_INITIALISED;
    else channel->error_frames = *value;
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t CAN_Write(uint16_t handle, Message *message)
{
    pthread_mutex_lock(&lock);
    Channel *channel = channel_of(handle);
    uint32_t result = !channel->initialised ? STATUS_NOT_INITIALISED : channel->count == QUEUE ? STATUS_TRANSMIT_FULL : STATUS_OK;
    if (result == STATUS_OK) {
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        unsigned slot = (channel->head + channel->count++) % QUEUE;
        channel->queue[slot] = *message;
        channel->times[slot] = (Timestamp){ (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000), 0, (uint16_t)(now.tv_nsec / 1000 % 1000) };
    }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t CAN_Read(uint16_t handle, Message *message, Timestamp *timestamp)
{
    pthread_mutex_lock(&lock);
    Channel *channel = channel_of(handle);
    uint32_t result = !channel->initialised ? STATUS_NOT_INITIALISED : channel->count == 0 ? STATUS_QUEUE_EMPTY : STATUS_OK;
    if (result == STATUS_OK) {
        *message = channel->queue[channel->head];
        if (timestamp) *timestamp = channel->times[channel->head];
        channel->head = (channel->head + 1) % QUEUE;
        channel->count--;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t CAN_GetErrorText(uint32_t status, uint16_t language, char *text)
{
    const char *message = status == STATUS_OK ? "No error"
        : status == STATUS_QUEUE_EMPTY ? "Receive queue is empty"
        : status == STATUS_TRANSMIT_FULL ? "Transmit queue is full"
        : status == STATUS_NOT_INITIALISED ? "Channel is not initialised"
        : status == STATUS_ALREADY_INITIALISED ? "Channel is already initialised" : 0;
    if (!message) return STATUS_UNKNOWN_VALUE;
    snprintf(text, 256, "%s", message);
    return STATUS_OK;
}
