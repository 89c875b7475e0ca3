/*
 * Stand-in for the launch monitor ("the box") and its native RIPE SDK. It is not the real SDK:
 * it exports the RIPE functions that SecurityWrapper calls, keeps the boxes' state in memory and
 * sends their events the way the SDK does on iOS, through the host's
 * UnitySendMessage("SecurityWrapper", "UnityRipeCallback", "<event number>").
 *
 * Boxes come from a text file named by RIPE_STUB_BOXES (default stubs/ripe/boxes.txt), one box a
 * line: name serial firmware battery [membership|- [offered-firmware]]. The membership is the
 * packed record the box holds, '-' for none. Lines starting with '#' are comments.
 * Built by the projects that load it into lib__Internal.so beside their program.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

enum { ERR_NONE = 0, ERR_FAILED = 1, ERR_INVALID_STATE = 3 };
enum {
    EVT_CONNECTION_ESTABLISHED = 1, EVT_CONNECTION_LOST = 2, EVT_DISCOVER_LIST_READY = 3,
    EVT_RIPEBALL_READY = 4, EVT_TRIGGERDETECTED = 5, EVT_SPEEDREADY = 6, EVT_SPINREADY = 7,
    EVT_USERPERSISTENTDATA_READY = 8, EVT_FW_MECH_AVAILABLE = 9, EVT_FW_UPGRADE_SUCCEEDED = 10,
    EVT_FW_UPGRADE_FAILED = 11, EVT_BOXSTATUS = 28,
    /* internal steps, never sent */
    STEP_RECONNECT = 100
};
enum {
    CMD_ARM = 0, CMD_DISARM = 1, CMD_RIGHT_HANDED = 2, CMD_LEFT_HANDED = 3, CMD_GET_USERDATA = 4,
    CMD_SET_USERPERSISTENTDATA = 5, CMD_UPGRADE_FW = 6, CMD_PUTTING_MODE = 7, CMD_STANDARD_MODE = 8,
    CMD_ENTER_ALIGNMENT = 9, CMD_EXIT_ALIGNMENT = 10, CMD_AP_MODE = 11, CMD_END_AP_MODE = 12,
    CMD_REBOOT = 13
};

#define MMS_SIZE 1024
#define MAX_BOXES 8
#define MAX_PENDING 64

typedef struct { void *handle; void *meanPtr; int operationMode; int generateFlightData; } RIPEInitType;
typedef struct {
    float horizontalAngle, launchAngle, totalSpeed;
    float horizontalAngleConfidence, launchAngleConfidence, totalSpeedConfidence;
    int startBallPositionStatus;
} RIPESpeedParamsType;
typedef struct { float backSpin, sideSpin, spinAxis, totalSpin, measurementConfidence; } RIPESpinParamsType;
typedef struct { float batteryPercent, boxRoll, boxTilt; int chargingState, isBoxInAPMode; float rssiLevel; } RIPEBoxParamsType;
typedef struct { float majorVer, minorVer; } RIPEVersion;
typedef struct { char boxSerialNumber[32]; RIPEVersion boxFWVersionInfo; } RIPEBoxStaticParamsType;
typedef struct { char boxIP[32], boxName[32], adapterIP[32], adapterName[32]; int adapterType; } RIPECommBoxDataParamsType;
typedef struct { int nodeToConfig; char SSID[33]; char password[33]; int encryptionType; } RIPENetworkConfigType;
typedef void (*UnitySendMessageFn)(const char *obj, const char *method, const char *msg);

typedef struct Node { unsigned int id; RIPECommBoxDataParamsType data; struct Node *next; } Node;

typedef struct {
    char serial[32];
    float firmware, offeredFirmware, battery;
    int hasMMS;
    unsigned char mms[MMS_SIZE];
    RIPENetworkConfigType network;
} Box;

static struct {
    Box boxes[MAX_BOXES];
    Node nodes[MAX_BOXES];
    int boxCount;
    int connected;      /* index of the connected box, -1 for none */
    int connecting;
    int armed, lefty, putting, alignment, apMode;
    unsigned char pendingMMS[MMS_SIZE];
    int hasPendingMMS;
    RIPESpeedParamsType speed;
    RIPESpinParamsType spin;
    struct { long long due; int evt; } pending[MAX_PENDING];
    int pendingCount;
    int running;
} S = { .connected = -1, .connecting = -1 };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t worker;
static UnitySendMessageFn sendMessage;
static char boxFile[512];

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

/* Queues an event after delayMs; events with the same due time keep their order. Lock held. */
static void schedule(int delayMs, int evt)
{
    if (S.pendingCount == MAX_PENDING)
        return;
    long long due = now_ms() + delayMs;
    int i = S.pendingCount++;
    while (i > 0 && S.pending[i - 1].due > due) {
        S.pending[i] = S.pending[i - 1];
        i--;
    }
    S.pending[i].due = due;
    S.pending[i].evt = evt;
}

static void send_event(int evt)
{
    char text[16];
    snprintf(text, sizeof text, "%d", evt);
    if (sendMessage)
        sendMessage("SecurityWrapper", "UnityRipeCallback", text);
}

/* Applies what an event changes on the box at the moment it happens. Lock held. */
static int apply(int evt)
{
    Box *box = S.connected >= 0 ? &S.boxes[S.connected] : NULL;
    switch (evt) {
    case EVT_CONNECTION_ESTABLISHED:
        S.connected = S.connecting;
        S.connecting = -1;
        S.armed = S.alignment = S.putting = 0;
        return S.connected >= 0;
    case EVT_RIPEBALL_READY:
        if (box && box->offeredFirmware > box->firmware)
            schedule(100, EVT_FW_MECH_AVAILABLE);
        return box != NULL;
    case EVT_CONNECTION_LOST:
        S.connected = -1;
        S.armed = 0;
        return 1;
    case STEP_RECONNECT:
        schedule(0, EVT_CONNECTION_ESTABLISHED);
        schedule(100, EVT_RIPEBALL_READY);
        return 0;
    case EVT_FW_UPGRADE_SUCCEEDED:
        if (!box)
            return 0;
        box->firmware = box->offeredFirmware;
        box->offeredFirmware = 0;
        return 1;
    default:
        return evt == EVT_DISCOVER_LIST_READY || box != NULL;
    }
}

static void *run(void *arg)
{
    (void)arg;
    long long nextStatus = now_ms();
    for (;;) {
        int toSend[MAX_PENDING + 1], count = 0;
        pthread_mutex_lock(&lock);
        if (!S.running) {
            pthread_mutex_unlock(&lock);
            break;
        }
        long long now = now_ms();
        while (S.pendingCount > 0 && S.pending[0].due <= now) {
            int evt = S.pending[0].evt;
            memmove(&S.pending[0], &S.pending[1], --S.pendingCount * sizeof S.pending[0]);
            if (apply(evt))
                toSend[count++] = evt;
        }
        if (S.connected >= 0 && now >= nextStatus) {
            toSend[count++] = EVT_BOXSTATUS;
            nextStatus = now + 500;
        }
        pthread_mutex_unlock(&lock);
        for (int i = 0; i < count; i++)
            send_event(toSend[i]);
        usleep(20000);
    }
    return NULL;
}

static void load_boxes(void)
{
    const char *path = boxFile[0] ? boxFile : getenv("RIPE_STUB_BOXES");
    FILE *file = fopen(path ? path : "stubs/ripe/boxes.txt", "r");
    char line[4096];
    S.boxCount = 0;
    while (file && S.boxCount < MAX_BOXES && fgets(line, sizeof line, file)) {
        char name[32], serial[32], mms[MMS_SIZE + 2] = "-";
        float firmware, battery, offered = 0;
        if (line[0] == '#' || sscanf(line, "%31s %31s %f %f %1025s %f", name, serial, &firmware, &battery, mms, &offered) < 4)
            continue;
        int i = S.boxCount++;
        Box *box = &S.boxes[i];
        memset(box, 0, sizeof *box);
        strcpy(box->serial, serial);
        box->firmware = firmware;
        box->battery = battery;
        box->offeredFirmware = offered;
        box->hasMMS = strcmp(mms, "-") != 0;
        if (box->hasMMS)
            memcpy(box->mms, mms, strlen(mms) < MMS_SIZE ? strlen(mms) : MMS_SIZE);
        Node *node = &S.nodes[i];
        memset(node, 0, sizeof *node);
        node->id = 100 + i;
        strcpy(node->data.boxName, name);
        snprintf(node->data.boxIP, sizeof node->data.boxIP, "127.0.0.%d", 10 + i);
        strcpy(node->data.adapterIP, "127.0.0.1");
        strcpy(node->data.adapterName, "RIPENet");
        node->next = NULL;
        if (i > 0)
            S.nodes[i - 1].next = node;
    }
    if (file)
        fclose(file);
}

int RIPEInit(void **hnd, RIPEInitType *init)
{
    (void)init;
    pthread_mutex_lock(&lock);
    int running = S.running;
    memset(&S, 0, sizeof S);
    S.running = running;
    S.connected = S.connecting = -1;
    load_boxes();
    *hnd = &S;
    pthread_mutex_unlock(&lock);
    return ERR_NONE;
}

int RIPEStart(void *hnd)
{
    (void)hnd;
    pthread_mutex_lock(&lock);
    int start = !S.running;
    S.running = 1;
    pthread_mutex_unlock(&lock);
    if (start)
        pthread_create(&worker, NULL, run, NULL);
    return ERR_NONE;
}

int RIPEStop(void *hnd)
{
    (void)hnd;
    pthread_mutex_lock(&lock);
    int stop = S.running;
    S.running = 0;
    pthread_mutex_unlock(&lock);
    if (stop)
        pthread_join(worker, NULL);
    return ERR_NONE;
}

int RIPEDeInit(void *hnd)
{
    (void)hnd;
    pthread_mutex_lock(&lock);
    S.connected = S.connecting = -1;
    S.pendingCount = 0;
    pthread_mutex_unlock(&lock);
    return ERR_NONE;
}

void RIPEUpdateNativeRipeEventHandler(RIPEInitType *init)
{
    init->meanPtr = (void *)send_event;
}

int RIPEDiscover(void *hnd)
{
    (void)hnd;
    pthread_mutex_lock(&lock);
    schedule(200, EVT_DISCOVER_LIST_READY);
    pthread_mutex_unlock(&lock);
    return ERR_NONE;
}

int RIPEGetDiscoveredBoxList(void *hnd, Node **head)
{
    (void)hnd;
    *head = S.boxCount > 0 ? &S.nodes[0] : NULL;
    return ERR_NONE;
}

void RIPEGetBoxData(Node *node, RIPECommBoxDataParamsType *data) { *data = node->data; }
unsigned int RIPEGetBoxNodeID(Node *node) { return node->id; }
Node *RIPEGetNextNode(Node *node) { return node->next; }
int RIPEIsNodeNULL(Node *node) { return node == NULL; }

int RIPEBoxConnect(void *hnd, unsigned int id)
{
    (void)hnd;
    int result = ERR_FAILED;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < S.boxCount; i++) {
        if (S.nodes[i].id == id && S.connected < 0) {
            S.connecting = i;
            schedule(100, EVT_CONNECTION_ESTABLISHED);
            schedule(200, EVT_RIPEBALL_READY);
            result = ERR_NONE;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int RIPESendBoxCommand(void *hnd, int cmd)
{
    (void)hnd;
    pthread_mutex_lock(&lock);
    Box *box = S.connected >= 0 ? &S.boxes[S.connected] : NULL;
    int result = ERR_NONE;
    if (!box) {
        pthread_mutex_unlock(&lock);
        return ERR_INVALID_STATE;
    }
    switch (cmd) {
    case CMD_ARM: S.armed = 1; break;
    case CMD_DISARM: S.armed = 0; break;
    case CMD_RIGHT_HANDED: S.lefty = 0; break;
    case CMD_LEFT_HANDED: S.lefty = 1; break;
    case CMD_PUTTING_MODE: S.putting = 1; break;
    case CMD_STANDARD_MODE: S.putting = 0; break;
    case CMD_ENTER_ALIGNMENT: S.alignment = 1; break;
    case CMD_EXIT_ALIGNMENT: S.alignment = 0; break;
    case CMD_AP_MODE: S.apMode = 1; break;
    case CMD_END_AP_MODE: S.apMode = 0; break;
    case CMD_GET_USERDATA:
        if (box->hasMMS)
            schedule(50, EVT_USERPERSISTENTDATA_READY);
        else
            result = ERR_FAILED;
        break;
    case CMD_SET_USERPERSISTENTDATA:
        if (!S.hasPendingMMS) {
            result = ERR_FAILED;
            break;
        }
        memcpy(box->mms, S.pendingMMS, MMS_SIZE);
        box->hasMMS = 1;
        S.hasPendingMMS = 0;
        break;
    case CMD_UPGRADE_FW:
        schedule(1000, box->offeredFirmware > box->firmware ? EVT_FW_UPGRADE_SUCCEEDED : EVT_FW_UPGRADE_FAILED);
        break;
    case CMD_REBOOT:
        S.connecting = S.connected;
        schedule(0, EVT_CONNECTION_LOST);
        schedule(1000, STEP_RECONNECT);
        break;
    default:
        result = ERR_FAILED;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int RIPEBoxSetUserPersistentData(void *hnd, const unsigned char *data, unsigned int accessKey)
{
    (void)hnd;
    (void)accessKey;
    pthread_mutex_lock(&lock);
    int result = S.connected >= 0 ? ERR_NONE : ERR_INVALID_STATE;
    if (result == ERR_NONE) {
        memcpy(S.pendingMMS, data, MMS_SIZE);
        S.hasPendingMMS = 1;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int RIPEBoxGetUserPersistentData(void *hnd, unsigned char *data)
{
    (void)hnd;
    pthread_mutex_lock(&lock);
    Box *box = S.connected >= 0 ? &S.boxes[S.connected] : NULL;
    int result = box && box->hasMMS ? ERR_NONE : ERR_FAILED;
    if (result == ERR_NONE)
        memcpy(data, box->mms, MMS_SIZE);
    pthread_mutex_unlock(&lock);
    return result;
}

int RIPEBoxSetNetworkConfig(void *hnd, RIPENetworkConfigType *config)
{
    (void)hnd;
    pthread_mutex_lock(&lock);
    int result = S.connected >= 0 ? ERR_NONE : ERR_INVALID_STATE;
    if (result == ERR_NONE)
        S.boxes[S.connected].network = *config;
    pthread_mutex_unlock(&lock);
    return result;
}

int RIPEGetSDKVersionInfo(void *hnd, RIPEVersion *version)
{
    (void)hnd;
    version->majorVer = 1;
    version->minorVer = 0;
    return ERR_NONE;
}

int RIPEGetBoxStaticData(void *hnd, RIPEBoxStaticParamsType *params)
{
    (void)hnd;
    pthread_mutex_lock(&lock);
    Box *box = S.connected >= 0 ? &S.boxes[S.connected] : NULL;
    if (box) {
        strcpy(params->boxSerialNumber, box->serial);
        params->boxFWVersionInfo.majorVer = (float)(int)box->firmware;
        params->boxFWVersionInfo.minorVer = box->firmware - (int)box->firmware;
    }
    pthread_mutex_unlock(&lock);
    return box ? ERR_NONE : ERR_INVALID_STATE;
}

int RIPEGetBoxStatusData(void *hnd, RIPEBoxParamsType *params)
{
    (void)hnd;
    pthread_mutex_lock(&lock);
    Box *box = S.connected >= 0 ? &S.boxes[S.connected] : NULL;
    if (box) {
        memset(params, 0, sizeof *params);
        params->batteryPercent = box->battery;
        params->isBoxInAPMode = S.apMode;
        params->rssiLevel = -40;
    }
    pthread_mutex_unlock(&lock);
    return box ? ERR_NONE : ERR_INVALID_STATE;
}

int RIPEGetSpeedReadyData(void *hnd, RIPESpeedParamsType *speed)
{
    (void)hnd;
    pthread_mutex_lock(&lock);
    *speed = S.speed;
    pthread_mutex_unlock(&lock);
    return ERR_NONE;
}

int RIPEGetSpinReadyData(void *hnd, RIPESpinParamsType *spin)
{
    (void)hnd;
    pthread_mutex_lock(&lock);
    *spin = S.spin;
    pthread_mutex_unlock(&lock);
    return ERR_NONE;
}

/* ---- Stand-in-only exports: the host's UnitySendMessage, and the world around the box. ---- */

void RIPEStubSetUnitySendMessage(UnitySendMessageFn fn) { sendMessage = fn; }

void RIPEStubSetBoxFile(const char *path)
{
    snprintf(boxFile, sizeof boxFile, "%s", path ? path : "");
}

/* A ball is hit: only an armed box sees it, as a trigger, then speed, then spin. */
int RIPEStubHitBall(float speed, float launchAngle, float horizontalAngle, float backSpin, float sideSpin, float confidence)
{
    pthread_mutex_lock(&lock);
    int result = S.connected >= 0 && S.armed ? ERR_NONE : ERR_INVALID_STATE;
    if (result == ERR_NONE) {
        S.armed = 0;
        RIPESpeedParamsType s = { horizontalAngle, launchAngle, speed, confidence, confidence, confidence, 0 };
        S.speed = s;
        RIPESpinParamsType spin = { backSpin, sideSpin, 0, 0, confidence };
        spin.totalSpin = backSpin + (sideSpin < 0 ? -sideSpin : sideSpin);
        spin.spinAxis = backSpin != 0 ? sideSpin / backSpin : 0;
        S.spin = spin;
        schedule(0, EVT_TRIGGERDETECTED);
        schedule(150, EVT_SPEEDREADY);
        schedule(300, EVT_SPINREADY);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

void RIPEStubSetBattery(float percent)
{
    pthread_mutex_lock(&lock);
    if (S.connected >= 0)
        S.boxes[S.connected].battery = percent;
    pthread_mutex_unlock(&lock);
}

void RIPEStubDropConnection(void)
{
    pthread_mutex_lock(&lock);
    if (S.connected >= 0)
        schedule(0, EVT_CONNECTION_LOST);
    pthread_mutex_unlock(&lock);
}

void RIPEStubOfferFirmware(float version)
{
    pthread_mutex_lock(&lock);
    if (S.connected >= 0) {
        S.boxes[S.connected].offeredFirmware = version;
        schedule(0, EVT_FW_MECH_AVAILABLE);
    }
    pthread_mutex_unlock(&lock);
}

int RIPEStubGetNetworkConfig(RIPENetworkConfigType *config)
{
    pthread_mutex_lock(&lock);
    int result = S.connected >= 0 ? ERR_NONE : ERR_INVALID_STATE;
    if (result == ERR_NONE)
        *config = S.boxes[S.connected].network;
    pthread_mutex_unlock(&lock);
    return result;
}
