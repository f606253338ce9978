/*
 * Stand-in for ControlCAN.dll, the USBCAN-II adapter driver, for hosts without the device. It holds
 * only the functions that ControlCanTransport imports. Each device keeps its open state and each
 * channel its initialised and started state; calls on a device or channel that is not open fail as
 * the driver reports it (0 is failure, 1 success, and VCI_Receive returns 0xFFFFFFFF). Every
 * transmitted frame is looped back to the same channel's receive queue, as a bus with one echoing
 * node would, and status reads answer a healthy bus.
 */
#include <pthread.h>
#include <stdint.h>
#include <string.h>

#define DEVICES 4
#define CHANNELS 2
#define QUEUE 1024

typedef struct {
    uint32_t Id;
    uint32_t TimeStamp;
    uint8_t TimeFlag, SendType, RemoteFlag, ExternFlag, DataLen;
    uint8_t Data[8];
    uint8_t Reserved[3];
} VCI_CAN_OBJ;

typedef struct {
    uint8_t ErrInterrupt, Mode, Status, ArbitrationCapture, ErrorCapture, WarningLimit, Rec, Tec;
    uint32_t Reserved;
} VCI_CAN_STATUS;

typedef struct {
    uint32_t AccCode, AccMask, Reserved;
    uint8_t Filter, Timing0, Timing1, Mode;
} VCI_INIT_CONFIG;

typedef struct {
    int initialised, started;
    VCI_CAN_OBJ queue[QUEUE];
    unsigned head, count;
} Channel;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int opened[DEVICES];
static Channel channels[DEVICES][CHANNELS];

static int device_ok(uint32_t device) { return device < DEVICES && opened[device]; }

static Channel *channel_of(uint32_t device, uint32_t index)
{
    return device_ok(device) && index < CHANNELS ? &channels[device][index] : 0;
}

uint32_t VCI_OpenDevice(uint32_t type, uint32_t device, uint32_t reserved)
{
    pthread_mutex_lock(&lock);
    uint32_t result = device < DEVICES && !opened[device];
    if (result) { opened[device] = 1; memset(channels[device], 0, sizeof channels[device]); }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t VCI_CloseDevice(uint32_t type, uint32_t device)
{
    pthread_mutex_lock(&lock);
    uint32_t result = device_ok(device);
    if (result) opened[device] = 0;
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t VCI_InitCAN(uint32_t type, uint32_t device, uint32_t index, VCI_INIT_CONFIG *config)
{
    pthread_mutex_lock(&lock);
    Channel *channel = channel_of(device, index);
    if (channel) channel->initialised = 1;
    pthread_mutex_unlock(&lock);
    return channel != 0;
}

uint32_t VCI_StartCAN(uint32_t type, uint32_t device, uint32_t index)
{
    pthread_mutex_lock(&lock);
    Channel *channel = channel_of(device, index);
    uint32_t result = channel && channel->initialised;
    if (result) channel->started = 1;
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t VCI_ResetCAN(uint32_t type, uint32_t device, uint32_t index)
{
    pthread_mutex_lock(&lock);
    Channel *channel = channel_of(device, index);
    if (channel) channel->started = channel->count = channel->head = 0;
    pthread_mutex_unlock(&lock);
    return channel != 0;
}

uint32_t VCI_Transmit(uint32_t type, uint32_t device, uint32_t index, VCI_CAN_OBJ *send, uint32_t length)
{
    pthread_mutex_lock(&lock);
    Channel *channel = channel_of(device, index);
    uint32_t taken = 0;
    if (channel && channel->started)
        for (; taken < length && channel->count < QUEUE; taken++)
            channel->queue[(channel->head + channel->count++) % QUEUE] = send[taken];
    pthread_mutex_unlock(&lock);
    return taken;
}

uint32_t VCI_Receive(uint32_t type, uint32_t device, uint32_t index, VCI_CAN_OBJ *receive, uint32_t length, int32_t wait)
{
    pthread_mutex_lock(&lock);
    Channel *channel = channel_of(device, index);
    uint32_t taken = 0xFFFFFFFF;
    if (channel && channel->started)
        for (taken = 0; taken < length && channel->count > 0; taken++, channel->count--, channel->head = (channel->head + 1) % QUEUE)
            receive[taken] = channel->queue[channel->head];
    pthread_mutex_unlock(&lock);
    return taken;
}

uint32_t VCI_ReadCANStatus(uint32_t type, uint32_t device, uint32_t index, VCI_CAN_STATUS *status)
{
    pthread_mutex_lock(&lock);
    Channel *channel = channel_of(device, index);
    if (channel) { memset(status, 0, sizeof *status); status->WarningLimit = 96; }
    pthread_mutex_unlock(&lock);
    return channel != 0;
}
