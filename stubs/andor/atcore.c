/*
 * Stand-in for the camera maker's SDK3 core library (atcore.dll), which MicroscopeCommon's
 * Hardware/AndorSDK3.cs binds and 002's AndorCameraDriver calls. Mono loads it for "atcore.dll"
 * as libatcore.so from LD_LIBRARY_PATH. It holds only the calls that driver makes and behaves as
 * one camera: it keeps the features it is set (area of interest, encodings, cooling, overlap),
 * takes queued buffers and, while an acquisition runs, fills the oldest one with a Mono16 frame of
 * the area of interest each time the host waits for a buffer, as if the camera had been
 * triggered. Each pixel holds its sensor column, plus twice its sensor row, plus 100 times the
 * frame number. The sensor is ANDOR_SENSOR pixels ("WIDTHxHEIGHT", 2048x2048 if unset). On a real
 * system the maker's library takes its place.
 *
 * Build: gcc -shared -fPIC -o stubs/andor/libatcore.so stubs/andor/atcore.c -lpthread
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define AT_SUCCESS 0
#define AT_ERR_NOTINITIALISED 1
#define AT_ERR_NOTIMPLEMENTED 2
#define AT_ERR_INVALIDHANDLE 8
#define AT_ERR_OUTOFRANGE 12
#define AT_ERR_TIMEDOUT 13
#define AT_ERR_INVALIDSIZE 14

#define SYSTEM_HANDLE 1
#define CAMERA_HANDLE 100
#define MAX_QUEUE 256
#define MAX_ENUMS 16

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t queued = PTHREAD_COND_INITIALIZER;
static int initialised, opened, acquiring, cooling, overlap;
static int64_t sensor_width = 2048, sensor_height = 2048;
static int64_t aoi_left = 1, aoi_top = 1, aoi_width, aoi_height;
static int64_t frame_count;
static unsigned char *queue[MAX_QUEUE];
static int queue_head, queue_count;
static char enum_names[MAX_ENUMS][64], enum_values[MAX_ENUMS][128];

/* Features arrive as UTF-16 strings. */
static void narrow(const uint16_t *wide, char *out, size_t size)
{
    size_t i = 0;
    for (; wide && wide[i] && i + 1 < size; i++)
        out[i] = (char)wide[i];
    out[i] = 0;
}

static int is(const uint16_t *feature, const char *name)
{
    char text[128];
    narrow(feature, text, sizeof text);
    return strcmp(text, name) == 0;
}

static int camera(int handle)
{
    if (!initialised)
        return AT_ERR_NOTINITIALISED;
    return handle == CAMERA_HANDLE && opened ? AT_SUCCESS : AT_ERR_INVALIDHANDLE;
}

static int64_t stride(void) { return aoi_width * 2; }

int AT_InitialiseLibrary(void)
{
    pthread_mutex_lock(&lock);
    const char *sensor = getenv("ANDOR_SENSOR");
    long long width, height;
    if (sensor && sscanf(sensor, "%lldx%lld", &width, &height) == 2)
    {
        sensor_width = width;
        sensor_height = height;
    }
    initialised = 1;
    pthread_mutex_unlock(&lock);
    return AT_SUCCESS;
}

int AT_FinaliseLibrary(void)
{
    pthread_mutex_lock(&lock);
    initialised = opened = acquiring = 0;
    queue_count = 0;
    pthread_mutex_unlock(&lock);
    return AT_SUCCESS;
}

int AT_Open(int index, int *handle)
{
    pthread_mutex_lock(&lock);
    int result = !initialised ? AT_ERR_NOTINITIALISED : index != 0 ? AT_ERR_OUTOFRANGE : AT_SUCCESS;
    if (result == AT_SUCCESS)
    {
        opened = 1;
        aoi_left = aoi_top = 1;
        aoi_width = sensor_width;
        aoi_height = sensor_height;
        *handle = CAMERA_HANDLE;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int AT_Close(int handle)
{
    pthread_mutex_lock(&lock);
    int result = camera(handle);
    if (result == AT_SUCCESS)
        opened = acquiring = queue_count = 0;
    pthread_mutex_unlock(&lock);
    return result;
}

int AT_GetInt(int handle, const uint16_t *feature, int64_t *value)
{
    pthread_mutex_lock(&lock);
    int result = AT_SUCCESS;
    if (handle == SYSTEM_HANDLE && initialised && is(feature, "Device Count"))
        *value = 1;
    else if ((result = camera(handle)) != AT_SUCCESS)
        ;
    else if (is(feature, "AOILeft"))
        *value = aoi_left;
    else if (is(feature, "AOITop"))
        *value = aoi_top;
    else if (is(feature, "AOIWidth"))
        *value = aoi_width;
    else if (is(feature, "AOIHeight"))
        *value = aoi_height;
    else if (is(feature, "AOIStride"))
        *value = stride();
    else if (is(feature, "Image Size Bytes"))
        *value = stride() * aoi_height;
    else
        result = AT_ERR_NOTIMPLEMENTED;
    pthread_mutex_unlock(&lock);
    return result;
}

/* The area of interest must stay on the sensor: left and top count from 1. */
int AT_SetInt(int handle, const uint16_t *feature, int64_t value)
{
    pthread_mutex_lock(&lock);
    int result = camera(handle);
    if (result != AT_SUCCESS)
        ;
    else if (is(feature, "AOILeft"))
        result = value >= 1 && value + aoi_width - 1 <= sensor_width ? (aoi_left = value, AT_SUCCESS) : AT_ERR_OUTOFRANGE;
    else if (is(feature, "AOITop"))
        result = value >= 1 && value + aoi_height - 1 <= sensor_height ? (aoi_top = value, AT_SUCCESS) : AT_ERR_OUTOFRANGE;
    else if (is(feature, "AOIWidth"))
        result = value >= 1 && aoi_left + value - 1 <= sensor_width ? (aoi_width = value, AT_SUCCESS) : AT_ERR_OUTOFRANGE;
    else if (is(feature, "AOIHeight"))
        result = value >= 1 && aoi_top + value - 1 <= sensor_height ? (aoi_height = value, AT_SUCCESS) : AT_ERR_OUTOFRANGE;
    else
        result = AT_ERR_NOTIMPLEMENTED;
    pthread_mutex_unlock(&lock);
    return result;
}

int AT_SetBool(int handle, const uint16_t *feature, int value)
{
    pthread_mutex_lock(&lock);
    int result = camera(handle);
    if (result != AT_SUCCESS)
        ;
    else if (is(feature, "SensorCooling"))
        cooling = value != 0;
    else if (is(feature, "Overlap"))
        overlap = value != 0;
    else
        result = AT_ERR_NOTIMPLEMENTED;
    pthread_mutex_unlock(&lock);
    return result;
}

/* The sensor cools to -25 C when cooling is on; a row takes 10 us to read out. */
int AT_GetFloat(int handle, const uint16_t *feature, double *value)
{
    pthread_mutex_lock(&lock);
    int result = camera(handle);
    if (result != AT_SUCCESS)
        ;
    else if (is(feature, "SensorTemperature"))
        *value = cooling ? -25.0 : 20.0;
    else if (is(feature, "ReadoutTime"))
        *value = aoi_height * 10e-6;
    else
        result = AT_ERR_NOTIMPLEMENTED;
    pthread_mutex_unlock(&lock);
    return result;
}

int AT_SetEnumeratedString(int handle, const uint16_t *feature, const uint16_t *text)
{
    pthread_mutex_lock(&lock);
    int result = camera(handle);
    if (result == AT_SUCCESS)
    {
        char name[64];
        narrow(feature, name, sizeof name);
        int i = 0;
        while (i < MAX_ENUMS && enum_names[i][0] && strcmp(enum_names[i], name) != 0)
            i++;
        if (i == MAX_ENUMS)
            result = AT_ERR_OUTOFRANGE;
        else
        {
            strcpy(enum_names[i], name);
            narrow(text, enum_values[i], sizeof enum_values[i]);
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int AT_Command(int handle, const uint16_t *feature)
{
    pthread_mutex_lock(&lock);
    int result = camera(handle);
    if (result != AT_SUCCESS)
        ;
    else if (is(feature, "Acquisition Start"))
    {
        acquiring = 1;
        frame_count = 0;
        pthread_cond_broadcast(&queued);
    }
    else if (is(feature, "Acquisition Stop"))
        acquiring = 0;
    else
        result = AT_ERR_NOTIMPLEMENTED;
    pthread_mutex_unlock(&lock);
    return result;
}

int AT_QueueBuffer(int handle, unsigned char *buffer, int size)
{
    pthread_mutex_lock(&lock);
    int result = camera(handle);
    if (result != AT_SUCCESS)
        ;
    else if (size != stride() * aoi_height)
        result = AT_ERR_INVALIDSIZE;
    else if (queue_count == MAX_QUEUE)
        result = AT_ERR_OUTOFRANGE;
    else
    {
        queue[(queue_head + queue_count++) % MAX_QUEUE] = buffer;
        pthread_cond_broadcast(&queued);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int AT_WaitBuffer(int handle, unsigned char **buffer, int *size, unsigned int timeout)
{
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += timeout / 1000;
    deadline.tv_nsec += (long)(timeout % 1000) * 1000000;
    if (deadline.tv_nsec >= 1000000000)
    {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000;
    }

    pthread_mutex_lock(&lock);
    int result = camera(handle);
    while (result == AT_SUCCESS && !(acquiring && queue_count > 0))
    {
        if (pthread_cond_timedwait(&queued, &lock, &deadline) != 0)
            result = AT_ERR_TIMEDOUT;
    }
    if (result == AT_SUCCESS)
    {
        unsigned char *frame = queue[queue_head];
        queue_head = (queue_head + 1) % MAX_QUEUE;
        queue_count--;
        for (int64_t y = 0; y < aoi_height; y++)
        {
            uint16_t *row = (uint16_t *)(frame + y * stride());
            for (int64_t x = 0; x < aoi_width; x++)
                row[x] = (uint16_t)(aoi_left - 1 + x + 2 * (aoi_top - 1 + y) + 100 * frame_count);
        }
        frame_count++;
        *buffer = frame;
        *size = (int)(stride() * aoi_height);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int AT_Flush(int handle)
{
    pthread_mutex_lock(&lock);
    int result = camera(handle);
    if (result == AT_SUCCESS)
        queue_count = 0;
    pthread_mutex_unlock(&lock);
    return result;
}
