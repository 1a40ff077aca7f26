/* Stand-in for the evaluation kit (a USB HID device) and its vendor DLL OCommDLL.dll. */

/*
 * Built with gcc into a shared object named OCommDLL.dll (OCommDLL.targets), which .NET loads by that
 * name. It exports the five functions the code imports and plays the kit in memory: each frame given
 * to OC_Write is checked and answered at once, and the answer frames wait in a queue that OC_Read
 * hands out one frame per call.
 *
 * Frames, both directions, as CommandRecord.BuildCommand builds them:
 *   [0] 0x00, [1] CL total length, [2] code, [3] DL, DL data bytes, check byte = XOR of [2..CL-2].
 *   CL = DL + 5. nvmData (0x53) has a 3-byte big-endian offset at [3..5] and DL at [6]: CL = DL + 8.
 * A refused request is answered by an error frame 0x88 with DL 2: {cause, refused code}.
 *
 * The kit has two channels: 1 holds two ORIGA chips, 2 holds two ORIGA2 chips. All state lives for the
 * process; it survives OC_Close/OC_Open and the kit reset. Nothing is locked: the code calls the DLL
 * from one thread at a time.
 */
#include <stdint.h>
#include <string.h>

/* Results of the DLL (OCommDll.cs); OC_Read and OC_Write return them as error << 16 | byte count. */
#define OC_SUCCESS    0
#define OC_RD_ERROR   2
#define OC_WR_ERROR   3
#define OC_OPEN_ERROR 4
#define OC_EMPTY      0x11
#define OC_RD_PART    0x12

/* Causes of an error frame (CommandRecord.ErroText). */
#define FAILED      0xFC  /* the function failed: bad frame, wrong password */
#define UNKNOWN     0xFD  /* no such command */
#define NOT_ALLOWED 0xFE  /* not allowed now or on this chip: no chip selected, below the lock... */
#define MISSING     0xFA  /* the request lacks data bytes */

#define FRAME  64     /* one HID report: the longest frame either way */
#define CHUNK  56     /* most NVM bytes in one 0x53 frame (64 - 8) */
#define IMAGE  0x500  /* NVM address space: the ORIGA2 protected area ends there (0x400 + 256) */
#define QUEUE  32     /* answers waiting; the longest read (512 bytes) queues 11 frames */

/* Nominal step times in ms, reported by the timed authentication steps. The stand-in waits for none
 * of them. */
#define T_GEN_CHALLENGE  18.0f
#define T_GEN_CHECKVALUE  6.5f
#define T_SEND_CHALLENGE 42.0f
#define T_VERIFY         24.0f
#define T_ODC_READ       31.0f
#define T_ODC_VERIFY     58.0f

#define TEMPERATURE 235  /* the kit's reading: 23.5 degrees C, in tenths */
#define CURRENT     820  /* pwrRead counts of 1.22 uA, about 1 mA */

/* The chips' public keys, the same values as KEY1 and KEY2 in Config.xml. */
static const uint8_t KEY1[21] = /* 163 bits */
{
    0xF2, 0x3A, 0xB9, 0xCE, 0x4B, 0x38, 0x28, 0xF4, 0xB4, 0xE1, 0x05, 0xF0, 0x1E, 0x4E, 0x25, 0x11,
    0xBB, 0x4A, 0xC9, 0xD0, 0x6A
};
static const uint8_t KEY2[25] = /* 193 bits */
{
    0x70, 0xB3, 0x90, 0x61, 0xC2, 0x37, 0x16, 0xC2, 0x35, 0x90, 0x46, 0x61, 0x64, 0x00, 0x70, 0x3A,
    0x4E, 0xD5, 0x25, 0x04, 0x1C, 0xCF, 0x21, 0x90, 0xA6
};

typedef struct
{
    int o2;                /* 0: ORIGA (channel 1), 1: ORIGA2 (channel 2) */
    uint8_t uid[12];
    int uidLength;
    const uint8_t *key;
    int keyLength;
    int unprotSize;        /* the unprotected area sits at NVM address 0 */
    uint32_t protStart;    /* NVM address of the protected area, as OrigaDescriptor.protNvmStart */
    int protSize;
    uint32_t lifespan;
    uint32_t transition;
    uint32_t lockOffset;   /* NVM addresses below it cannot be written */
    uint32_t password;
    uint32_t challenges;   /* advanced by genChallenge; the derived values follow it */
    uint8_t nvm[IMAGE];    /* indexed by NVM address */
} Chip;

/* Byte 8 of an ORIGA UID gives the chip variant as PageSelection reads it, (b & 0x1F) >> 2: 0 for
 * chip 1, 4 for chip 2. Sizes from App.xaml.cs; lifespan starts at 1000, password and lock at 0. */
static Chip chips[2][2] =
{
    {
        { .o2 = 0, .uid = { 0x10, 0x95, 0x01, 0x00, 0x3C, 0x5A, 0x21, 0x07, 0x01, 0x00, 0x44, 0x13 },
          .uidLength = 12, .key = KEY1, .keyLength = sizeof KEY1,
          .unprotSize = 64, .protStart = 0x140, .protSize = 64, .lifespan = 1000 },
        { .o2 = 0, .uid = { 0x10, 0x95, 0x02, 0x00, 0x3D, 0x5A, 0x21, 0x07, 0x12, 0x00, 0x45, 0x13 },
          .uidLength = 12, .key = KEY1, .keyLength = sizeof KEY1,
          .unprotSize = 64, .protStart = 0x140, .protSize = 64, .lifespan = 1000 }
    },
    {
        { .o2 = 1, .uid = { 0x20, 0x95, 0x01, 0x00, 0x7E, 0x31, 0xC4, 0x08, 0x61, 0x02 },
          .uidLength = 10, .key = KEY2, .keyLength = sizeof KEY2,
          .unprotSize = 512, .protStart = 0x400, .protSize = 256, .lifespan = 1000 },
        { .o2 = 1, .uid = { 0x20, 0x95, 0x02, 0x00, 0x7F, 0x31, 0xC4, 0x08, 0x62, 0x02 },
          .uidLength = 10, .key = KEY2, .keyLength = sizeof KEY2,
          .unprotSize = 512, .protStart = 0x400, .protSize = 256, .lifespan = 1000 }
    }
};

static int isOpen;
static int channel;             /* 1 or 2 once detectUID has run, 0 before */
static Chip *chip;              /* the selected chip, NULL before selectOriga */
static uint8_t hostKey[32];     /* the public key last sent to the kit */
static int hostKeyLength;
static int certificateRead;     /* odcRead has run since the select: the kit holds the certificate key */
static uint8_t threshold[4];    /* tempThreshold, kept as sent */

/* NVM bytes sent by 0x53 chunks, waiting for the finish frame that programs them. */
static uint8_t pending[IMAGE];
static uint8_t pendingMask[IMAGE];
static int pendingOutside;      /* a chunk reached past the address space */

static uint8_t queue[QUEUE][FRAME];
static int queueHead;
static int queueCount;

static void put32(uint8_t *p, uint32_t v)
{
    p[0] = (uint8_t)(v >> 24);
    p[1] = (uint8_t)(v >> 16);
    p[2] = (uint8_t)(v >> 8);
    p[3] = (uint8_t)v;
}

/* Numbers the host sends, the lock offset and the passwords, come low byte first (Util.ConvertToBytes),
 * and the lock offset goes back the same way. */
static uint32_t get32le(const uint8_t *p)
{
    return (uint32_t)p[3] << 24 | (uint32_t)p[2] << 16 | (uint32_t)p[1] << 8 | p[0];
}

/* XOR of bytes 2 up to the one before the check byte. */
static uint8_t check(const uint8_t *f, int length)
{
    uint8_t x = 0;
    for (int i = 2; i < length - 1; i++)
    {
        x ^= f[i];
    }
    return x;
}

/* A full queue drops the newest answer; no exchange of the code comes near it. */
static void push(const uint8_t *f)
{
    if (queueCount < QUEUE)
    {
        memcpy(queue[(queueHead + queueCount++) % QUEUE], f, f[1]);
    }
}

static void clearPending(void)
{
    memset(pendingMask, 0, sizeof pendingMask);
    pendingOutside = 0;
}

/* Queues a short frame with n data bytes (n <= 59). */
static void answer(uint8_t code, const uint8_t *data, int n)
{
    uint8_t f[FRAME];
    f[0] = 0x00;
    f[1] = (uint8_t)(n + 5);
    f[2] = code;
    f[3] = (uint8_t)n;
    if (n > 0)
    {
        memcpy(f + 4, data, n);
    }
    f[n + 4] = check(f, n + 5);
    push(f);
}

/* Queues an nvmData frame: offset within the area, then n <= 56 bytes. */
static void answerNvm(uint32_t offset, const uint8_t *data, int n)
{
    uint8_t f[FRAME];
    f[0] = 0x00;
    f[1] = (uint8_t)(n + 8);
    f[2] = 0x53;
    f[3] = (uint8_t)(offset >> 16);
    f[4] = (uint8_t)(offset >> 8);
    f[5] = (uint8_t)offset;
    f[6] = (uint8_t)n;
    memcpy(f + 7, data, n);
    f[n + 7] = check(f, n + 8);
    push(f);
}

static void refuse(uint8_t cause, uint8_t code)
{
    uint8_t d[2] = { cause, code };
    answer(0x88, d, 2);
}

static void answer32(uint8_t code, uint32_t v)
{
    uint8_t d[4];
    put32(d, v);
    answer(code, d, 4);
}

/* A timed step: the duration in ms as a big-endian IEEE float (Util.Convert4BytesDouble), then n more
 * bytes. */
static void answerTimed(uint8_t code, float ms, const uint8_t *more, int n)
{
    uint8_t d[FRAME];
    uint32_t bits;
    memcpy(&bits, &ms, 4);
    put32(d, bits);
    if (n > 0)
    {
        memcpy(d + 4, more, n);
    }
    answer(code, d, 4 + n);
}

/* Bytes derived from the chip (UID, key), a tag naming the value and a count, by a small mixing
 * function: FNV-1a over the inputs, then xorshift. It stands in for the chip's arithmetic, it is not
 * cryptography. */
static void derive(uint8_t *out, int n, const Chip *c, uint32_t tag, uint32_t count)
{
    uint32_t h = 2166136261u ^ tag;
    for (int i = 0; i < c->uidLength; i++)
    {
        h = (h ^ c->uid[i]) * 16777619u;
    }
    for (int i = 0; i < c->keyLength; i++)
    {
        h = (h ^ c->key[i]) * 16777619u;
    }
    h ^= count * 0x9E3779B9u;
    if (h == 0)
    {
        h = 1;
    }
    for (int i = 0; i < n; i++)
    {
        h ^= h << 13;
        h ^= h >> 17;
        h ^= h << 5;
        out[i] = (uint8_t)(h >> 24);
    }
}

static int inArea(const Chip *c, uint32_t address)
{
    return address < (uint32_t)c->unprotSize
        || (address >= c->protStart && address < c->protStart + c->protSize);
}

/* Commands that act on the selected chip; the ECCE codes arrive here already mapped to 0x31..0x39. */
static int needsChip(uint8_t op)
{
    return (op >= 0x32 && op <= 0x3D) || op == 0x41 || op == 0x51 || op == 0x52 || op == 0x53
        || op == 0x54 || op == 0x56 || op == 0x57 || op == 0x58 || op == 0x5A
        || (op >= 0x61 && op <= 0x66);
}

/* Commands an ORIGA chip lacks: certificate, MAC, temperature, the NVM lock and password, and all
 * counter work but reading and decrementing the lifespan (the two that PageNVM uses). */
static int origa2Only(uint8_t op)
{
    return op == 0x3A || op == 0x3B || op == 0x3C || op == 0x41 || (op >= 0x56 && op <= 0x58)
        || (op >= 0x63 && op <= 0x66);
}

/* readNVM: the whole area as nvmData frames, then an empty 0x51 frame that ends the transfer. */
static void readArea(uint8_t code, uint8_t area)
{
    /* Area 2 is the unprotected area read with MAC verify, which only an ORIGA2 chip has; the
     * stand-in's MAC always verifies. */
    if (area > 2 || (area == 2 && !chip->o2))
    {
        refuse(NOT_ALLOWED, code);
        return;
    }
    const uint8_t *p = chip->nvm + (area == 1 ? chip->protStart : 0);
    int size = area == 1 ? chip->protSize : chip->unprotSize;
    for (int offset = 0; offset < size; offset += CHUNK)
    {
        answerNvm((uint32_t)offset, p + offset, size - offset < CHUNK ? size - offset : CHUNK);
    }
    answer(0x51, NULL, 0);
}

/* The finish frame (writeNVM or writeNVM_with_MAC_verify) programs the pending bytes, all or none:
 * none when a byte lies outside the areas, or below the lock offset with a new value. */
static void finishWrite(uint8_t code)
{
    int count = 0;
    int allowed = !pendingOutside;
    for (uint32_t a = 0; a < IMAGE; a++)
    {
        if (pendingMask[a] && (!inArea(chip, a) || (a < chip->lockOffset && pending[a] != chip->nvm[a])))
        {
            allowed = 0;
        }
    }
    if (!allowed)
    {
        clearPending();
        refuse(NOT_ALLOWED, code);
        return;
    }
    for (uint32_t a = 0; a < IMAGE; a++)
    {
        if (pendingMask[a])
        {
            chip->nvm[a] = pending[a];
            count++;
        }
    }
    clearPending();
    /* DL 2 (the code needs 7 bytes): the count of bytes programmed. */
    uint8_t d[2] = { (uint8_t)(count >> 8), (uint8_t)count };
    answer(code, d, 2);
}

/* Answers one well-formed frame. */
static void handle(const uint8_t *f)
{
    uint8_t code = f[2];
    int offsetFrame = code == 0x53;
    const uint8_t *data = f + (offsetFrame ? 7 : 4);
    int n = offsetFrame ? f[6] : f[3];
    uint8_t d[FRAME];

    /* The enhanced page's ECCE codes 0x24..0x2C work as getPublicKey..responseVerify. Answers
     * echo the code as sent. */
    uint8_t op = (code >= 0x24 && code <= 0x2C) ? (uint8_t)(code + 0x0D) : code;

#define NEED(k) if (n < (k)) { refuse(MISSING, code); return; }

    /* A write is a run of chunks and its finish frame; anything else drops what is pending. */
    if (op != 0x53 && op != 0x54 && op != 0x5A)
    {
        clearPending();
    }
    if (needsChip(op) && chip == NULL)
    {
        refuse(NOT_ALLOWED, code);
        return;
    }
    if (chip != NULL && !chip->o2 && origa2Only(op))
    {
        refuse(NOT_ALLOWED, code);
        return;
    }

    switch (op)
    {
        case 0x00: /* dummy: the code sends it without reading an answer */
            break;

        case 0x83: /* xmcReset: no answer; what was queued is dropped */
            queueCount = 0;
            break;

        case 0x84: /* syncFrame: the stream starts afresh, then an empty answer */
            queueCount = 0;
            answer(code, NULL, 0);
            break;

        case 0x81: /* xmcVersion */
            d[0] = 1; d[1] = 0; d[2] = 0;
            answer(code, d, 3);
            break;

        case 0x01: /* detectUID [channel]: the chip count; a new channel forgets the selected chip */
            NEED(1);
            if (data[0] != 1 && data[0] != 2)
            {
                refuse(NOT_ALLOWED, code);
                break;
            }
            if (channel != data[0])
            {
                chip = NULL;
            }
            channel = data[0];
            d[0] = 2;
            answer(code, d, 1);
            break;

        case 0x02: /* uniqueID [index] */
        case 0x03: /* selectOriga [index] */
            NEED(1);
            if (channel == 0 || data[0] > 1)
            {
                refuse(NOT_ALLOWED, code);
                break;
            }
            if (op == 0x02)
            {
                answer(code, chips[channel - 1][data[0]].uid, chips[channel - 1][data[0]].uidLength);
            }
            else
            {
                chip = &chips[channel - 1][data[0]];
                certificateRead = 0;
                answer(code, NULL, 0);
            }
            break;

        case 0x11: /* power [on/off]: the state back */
            NEED(1);
            answer(code, data, 1);
            break;

        case 0x12: /* pwrRead: a current in counts, big-endian */
            d[0] = CURRENT >> 8; d[1] = CURRENT & 0xFF;
            answer(code, d, 2);
            break;

        case 0x13: /* powerTrain */
        case 0x21: /* swiBaud */
        case 0x22: /* speed */
        case 0x3D: /* performAuthentication */
        case 0x42: /* adcType */
        case 0x43: /* adcCurrent */
        case 0x44: /* adcResolution */
        case 0x45: /* adcAveraging */
        case 0x46: /* adcMeasureMode */
        case 0x47: /* adcStart */
            answer(code, NULL, 0);
            break;

        case 0x48: /* adcStop: one status byte */
            d[0] = 0;
            answer(code, d, 1);
            break;

        case 0x49: /* tempThreshold: 4 bytes stored, or with no data the stored 4 back */
            if (n == 0)
            {
                answer(code, threshold, 4);
                break;
            }
            NEED(4);
            memcpy(threshold, data, 4);
            answer(code, NULL, 0);
            break;

        case 0x71: /* configuration [parameter code, value]: state byte 0, accepted */
            NEED(2);
            d[0] = 0;
            answer(code, d, 1);
            break;

        case 0x52: /* readVPID: vendor and product ID, each 16 bits low byte first (PageNVM) */
            d[0] = 0x01; d[1] = 0x00; d[2] = (uint8_t)(chip->o2 ? 2 : 1); d[3] = 0x00;
            answer(code, d, 4);
            break;

        case 0x31: /* getPublicKey: with data the kit keeps it, without it gives it back */
            if (n == 0)
            {
                answer(code, hostKey, hostKeyLength);
                break;
            }
            hostKeyLength = n < (int)sizeof hostKey ? n : (int)sizeof hostKey;
            memcpy(hostKey, data, hostKeyLength);
            answer(code, NULL, 0);
            break;

        case 0x32: /* genChallenge: a new challenge */
            chip->challenges++;
            answerTimed(code, T_GEN_CHALLENGE, NULL, 0);
            break;

        case 0x35: /* genCheckValue */
        case 0x37: /* sendChallenge */
            answerTimed(code, op == 0x35 ? T_GEN_CHECKVALUE : T_SEND_CHALLENGE, NULL, 0);
            break;

        case 0x33: /* randomChallenge */
        case 0x34: /* challengeValue */
        case 0x36: /* checkValValue */
        case 0x3C: /* macData */
            derive(d, chip->keyLength, chip, op, chip->challenges);
            answer(code, d, chip->keyLength);
            break;

        case 0x38: /* responseValue [0 X, 1 Z, 2 MAC]: the selector, then the value */
            NEED(1);
            if (data[0] > (chip->o2 ? 2 : 1))
            {
                refuse(NOT_ALLOWED, code);
                break;
            }
            d[0] = data[0];
            derive(d + 1, chip->keyLength, chip, (uint32_t)op << 8 | data[0], chip->challenges);
            answer(code, d, 1 + chip->keyLength);
            break;

        case 0x39: /* responseVerify: an ORIGA passes only when the key sent is the chip's, an ORIGA2
                    * only against its certificate's key (the chip's own), read by odcRead */
            d[0] = (uint8_t)(chip->o2 ? certificateRead
                             : hostKeyLength == chip->keyLength
                               && memcmp(hostKey, chip->key, chip->keyLength) == 0);
            answerTimed(code, T_VERIFY, d, 1);
            break;

        case 0x3A: /* odcRead: the certificate, 48 bytes so the frame stays within 64 */
            certificateRead = 1;
            derive(d, 48, chip, op, 0);
            answerTimed(code, T_ODC_READ, d, 48);
            break;

        case 0x3B: /* odcVerify: 1, the stand-in's chips are genuine */
            d[0] = 1;
            answerTimed(code, T_ODC_VERIFY, d, 1);
            break;

        case 0x41: /* adcReadValue: a status byte (the code reads none), then tenths of a degree */
            d[0] = 0; d[1] = (uint8_t)(TEMPERATURE >> 8); d[2] = (uint8_t)TEMPERATURE;
            answer(code, d, 3);
            break;

        case 0x51: /* readNVM [area] */
            NEED(1);
            readArea(code, data[0]);
            break;

        case 0x53: /* nvmData: a chunk at its NVM address, kept until the finish frame */
            for (int i = 0; i < n; i++)
            {
                uint32_t a = ((uint32_t)f[3] << 16 | (uint32_t)f[4] << 8 | f[5]) + (uint32_t)i;
                if (a < IMAGE)
                {
                    pending[a] = data[i];
                    pendingMask[a] = 1;
                }
                else
                {
                    pendingOutside = 1;
                }
            }
            /* Acknowledged with the short layout and DL 2 (the code checks it so and needs 7
             * bytes): the count of bytes taken. */
            d[0] = 0; d[1] = (uint8_t)n;
            answer(code, d, 2);
            break;

        case 0x54: /* writeNVM */
        case 0x5A: /* writeNVM_with_MAC_verify; the stand-in's MAC always verifies */
            finishWrite(code);
            break;

        case 0x56: /* lockNVM: with 4 bytes the new lock offset, which only grows; without, it back */
            if (n == 0)
            {
                uint8_t d[4] = { (uint8_t)chip->lockOffset, (uint8_t)(chip->lockOffset >> 8),
                                 (uint8_t)(chip->lockOffset >> 16), (uint8_t)(chip->lockOffset >> 24) };
                answer(code, d, 4);
                break;
            }
            NEED(4);
            if (get32le(data) < chip->lockOffset)
            {
                refuse(NOT_ALLOWED, code);
                break;
            }
            chip->lockOffset = get32le(data);
            answer(code, NULL, 0);
            break;

        case 0x57: /* lockResetNVM [password] */
        case 0x64: /* lifespanReset [password] */
            NEED(4);
            if (get32le(data) != chip->password)
            {
                refuse(FAILED, code);
                break;
            }
            if (op == 0x57)
            {
                chip->lockOffset = 0;
            }
            else
            {
                chip->lifespan = 1000;
            }
            answer(code, NULL, 0);
            break;

        case 0x58: /* setPassword [old, new] */
            NEED(8);
            if (get32le(data) != chip->password)
            {
                refuse(FAILED, code);
                break;
            }
            chip->password = get32le(data + 4);
            answer(code, NULL, 0);
            break;

        case 0x61: /* lifespanRead */
        case 0x65: /* transitionRead */
            answer32(code, op == 0x61 ? chip->lifespan : chip->transition);
            break;

        case 0x62: /* lifespanDecrement, down to 0 */
            if (chip->lifespan > 0)
            {
                chip->lifespan--;
            }
            answer(code, NULL, 0);
            break;

        case 0x63: /* lifespanIncrement */
            chip->lifespan++;
            answer(code, NULL, 0);
            break;

        case 0x66: /* transitionIncrement */
            chip->transition++;
            answer(code, NULL, 0);
            break;

        default:
            refuse(UNKNOWN, code);
            break;
    }
#undef NEED
}

/* The arguments (the code passes 1600, 50, 2) are not checked: there is one kit. */
uint32_t OC_Open(uint16_t vid, uint16_t pid, uint16_t ifNumber)
{
    (void)vid, (void)pid, (void)ifNumber;
    isOpen = 1;
    return OC_SUCCESS;
}

/* Answers not yet read go with the handle. */
uint32_t OC_Close(void)
{
    if (!isOpen)
    {
        return OC_OPEN_ERROR;
    }
    isOpen = 0;
    queueCount = 0;
    return OC_SUCCESS;
}

/* Hands out the next answer frame. A buffer shorter than the frame gets its first length bytes and
 * OC_RD_PART, and the frame is gone. */
uint32_t OC_Read(uint16_t length, uint8_t *s)
{
    if (!isOpen)
    {
        return (uint32_t)OC_RD_ERROR << 16;
    }
    if (queueCount == 0)
    {
        return (uint32_t)OC_EMPTY << 16;
    }
    const uint8_t *f = queue[queueHead];
    int size = f[1];
    queueHead = (queueHead + 1) % QUEUE;
    queueCount--;
    if (length < size)
    {
        memcpy(s, f, length);
        return (uint32_t)OC_RD_PART << 16 | length;
    }
    memcpy(s, f, size);
    return (uint32_t)size;
}

/* Takes one frame. A frame whose length bytes disagree with its size or whose check byte is wrong is
 * refused (cause 0xFC) with the code it carries. */
uint32_t OC_Write(uint16_t length, uint8_t *s)
{
    if (!isOpen)
    {
        return (uint32_t)OC_WR_ERROR << 16;
    }
    int expected = 0;
    if (length >= 5)
    {
        expected = s[2] != 0x53 ? s[3] + 5 : (length >= 8 ? s[6] + 8 : 0);
    }
    if (length < 5 || length > FRAME || s[1] != length || expected != length
        || s[length - 1] != check(s, length))
    {
        refuse(FAILED, length >= 3 ? s[2] : 0);
    }
    else
    {
        handle(s);
    }
    return length;
}

/* Modes such as simulation (flag 1) change nothing: the stand-in always simulates. */
void OC_Set(uint32_t flag)
{
    (void)flag;
}
