/* Stand-in for an ASIO sound device: a small in-process COM driver that NAudio's AsioOut loads
   under Wine. 2 inputs and 2 outputs at 48000 Hz, 480-frame buffers. While started, a thread
   calls the host's bufferSwitch once a buffer period: the inputs hold the next samples of the
   raw 16-bit stereo file $STUB_INPUT, in the sample type that $STUB_ASIO_SAMPLE_TYPE names
   (Int32LSB by default, Float32LSB, Int16LSB); what the host wrote to the outputs (Int32LSB)
   goes to $STUB_OUTPUT as 16-bit stereo. The file's samples are taken at the driver's rate as
   they are. Only what NAudio calls does work; the rest answers ASE_NotPresent. */
#include <windows.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ASE_OK 0
#define ASE_NotPresent (-1000)
#define ASE_InvalidMode (-997)
#define ASE_NoClock (-995)
#define CHANNELS 2
#define FRAMES 480
#define RATE 48000.0

typedef struct { LONG isInput, channelNum; void *buffers[2]; } BufferInfo;
typedef struct { LONG channel, isInput, isActive, channelGroup, type; char name[32]; } ChannelInfo;
typedef struct { void (*bufferSwitch)(LONG index, LONG directProcess); } Callbacks;
enum { Int16LSB = 16, Int32LSB = 18, Float32LSB = 19 };

typedef struct { void **vtable; } Object;

static LONG InputType = Int32LSB;
static BufferInfo *Infos;
static LONG InfoCount;
static Callbacks *Host;
static HANDLE Thread;
static volatile LONG Running;
static FILE *Input, *Output;

static LONG NotPresent(void) { return ASE_NotPresent; }
static HRESULT STDMETHODCALLTYPE QueryInterface(Object *self, REFIID riid, void **object) { *object = self; return S_OK; }
static ULONG STDMETHODCALLTYPE AddRef(Object *self) { return 1; }

static int SampleSize(LONG type) { return type == Int16LSB ? 2 : 4; }

static FILE *OpenStubFile(const char *variable, const char *mode) {
    char path[MAX_PATH];
    const char *name = getenv(variable);
    if (!name) {
        return NULL;
    }
    snprintf(path, sizeof(path), "Z:%s", name);
    return fopen(path, mode);
}

static DWORD WINAPI Run(void *unused) {
    short frames[FRAMES * CHANNELS];
    LARGE_INTEGER frequency, start, now;
    LONG index = 0, period = 0;
    QueryPerformanceFrequency(&frequency);
    QueryPerformanceCounter(&start);
    while (Running) {
        size_t read = Input ? fread(frames, sizeof(short) * CHANNELS, FRAMES, Input) : 0;
        memset(frames + read * CHANNELS, 0, (FRAMES - read) * CHANNELS * sizeof(short));
        for (LONG i = 0; i < InfoCount; i++) {
            if (!Infos[i].isInput) {
                continue;
            }
            for (int f = 0; f < FRAMES; f++) {
                short sample = frames[f * CHANNELS + Infos[i].channelNum];
                if (InputType == Int16LSB) {
                    ((short *)Infos[i].buffers[index])[f] = sample;
                }
                else if (InputType == Float32LSB) {
                    ((float *)Infos[i].buffers[index])[f] = sample / 32768.0f;
                }
                else {
                    ((LONG *)Infos[i].buffers[index])[f] = sample * 65536;
                }
            }
        }
        Host->bufferSwitch(index, TRUE);
        for (LONG i = 0; i < InfoCount; i++) {
            if (!Infos[i].isInput) {
                for (int f = 0; f < FRAMES; f++) {
                    frames[f * CHANNELS + Infos[i].channelNum] = (short)(((LONG *)Infos[i].buffers[index])[f] >> 16);
                }
            }
        }
        if (Output) {
            fwrite(frames, sizeof(short) * CHANNELS, FRAMES, Output);
        }
        index = 1 - index;
        period++;
        do {
            Sleep(1);
            QueryPerformanceCounter(&now);
        } while (Running && (now.QuadPart - start.QuadPart) * RATE < (double)period * FRAMES * frequency.QuadPart);
    }
    return 0;
}

static LONG Init(Object *self, void *sysHandle) {
    const char *type = getenv("STUB_ASIO_SAMPLE_TYPE");
    InputType = !type ? Int32LSB : !strcmp(type, "Float32LSB") ? Float32LSB : !strcmp(type, "Int16LSB") ? Int16LSB : Int32LSB;
    return 1;
}

static void GetDriverName(Object *self, char *name) { strcpy(name, "ASIO Stand-in"); }
static LONG GetDriverVersion(Object *self) { return 1; }
static void GetErrorMessage(Object *self, char *message) { strcpy(message, "ASIO stand-in error"); }

static LONG Start(Object *self) {
    if (!Infos || Running) {
        return ASE_InvalidMode;
    }
    Input = OpenStubFile("STUB_INPUT", "rb");
    Output = OpenStubFile("STUB_OUTPUT", "wb");
    Running = 1;
    Thread = CreateThread(NULL, 0, Run, NULL, 0, NULL);
    return ASE_OK;
}

static LONG Stop(Object *self) {
    if (Running) {
        Running = 0;
        WaitForSingleObject(Thread, INFINITE);
        CloseHandle(Thread);
        if (Input) {
            fclose(Input);
        }
        if (Output) {
            fclose(Output);
        }
    }
    return ASE_OK;
}

static LONG GetChannels(Object *self, LONG *inputs, LONG *outputs) { *inputs = *outputs = CHANNELS; return ASE_OK; }
static LONG GetLatencies(Object *self, LONG *input, LONG *output) { *input = *output = FRAMES; return ASE_OK; }

static LONG GetBufferSize(Object *self, LONG *minimum, LONG *maximum, LONG *preferred, LONG *granularity) {
    *minimum = *maximum = *preferred = FRAMES;
    *granularity = 0;
    return ASE_OK;
}

static LONG CanSampleRate(Object *self, double rate) { return rate == RATE ? ASE_OK : ASE_NoClock; }
static LONG GetSampleRate(Object *self, double *rate) { *rate = RATE; return ASE_OK; }

static LONG GetChannelInfo(Object *self, ChannelInfo *info) {
    info->isActive = Infos != NULL;
    info->channelGroup = 0;
    info->type = info->isInput ? InputType : Int32LSB;
    snprintf(info->name, sizeof(info->name), "%s %ld", info->isInput ? "In" : "Out", (long)info->channel + 1);
    return ASE_OK;
}

static LONG CreateBuffers(Object *self, BufferInfo *infos, LONG count, LONG size, Callbacks *callbacks) {
    if (size != FRAMES) {
        return ASE_InvalidMode;
    }
    for (LONG i = 0; i < count; i++) {
        for (int b = 0; b < 2; b++) {
            infos[i].buffers[b] = calloc(FRAMES, SampleSize(infos[i].isInput ? InputType : Int32LSB));
        }
    }
    Infos = infos;
    InfoCount = count;
    Host = callbacks;
    return ASE_OK;
}

static LONG DisposeBuffers(Object *self) {
    Stop(self);
    for (LONG i = 0; Infos && i < InfoCount; i++) {
        free(Infos[i].buffers[0]);
        free(Infos[i].buffers[1]);
    }
    Infos = NULL;
    return ASE_OK;
}

/* The vtable in the order that NAudio calls it: IUnknown, then the ASIO methods from init on. */
static void *DriverTable[] = {
    QueryInterface, AddRef, AddRef, Init, GetDriverName, GetDriverVersion, GetErrorMessage, Start, Stop,
    GetChannels, GetLatencies, GetBufferSize, CanSampleRate, GetSampleRate, CanSampleRate, NotPresent,
    NotPresent, NotPresent, GetChannelInfo, CreateBuffers, DisposeBuffers, NotPresent, NotPresent, NotPresent
};
static Object Driver = { DriverTable };

static HRESULT STDMETHODCALLTYPE CreateInstance(Object *self, IUnknown *outer, REFIID riid, void **object) {
    *object = &Driver;
    return S_OK;
}

static HRESULT STDMETHODCALLTYPE LockServer(Object *self, BOOL lock) { return S_OK; }

static void *FactoryTable[] = { QueryInterface, AddRef, AddRef, CreateInstance, LockServer };
static Object Factory = { FactoryTable };

__declspec(dllexport) HRESULT WINAPI DllGetClassObject(REFCLSID rclsid, REFIID riid, void **object) {
    *object = &Factory;
    return S_OK;
}

__declspec(dllexport) HRESULT WINAPI DllCanUnloadNow(void) { return S_FALSE; }
