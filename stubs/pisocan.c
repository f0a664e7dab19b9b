/* Stand-in for the PISO-CAN board and its driver pisocan.dll: board 0 with
   ports 1 and 2 on one CAN bus, in memory. Built by pisocan.targets. */
#include <stdint.h>
#include <string.h>
#include <time.h>

typedef uint8_t BYTE;
typedef uint16_t WORD;
typedef uint32_t DWORD;
typedef struct { BYTE mode, rtr, dlen, data[8]; DWORD id; uint64_t ts; } Frame;
typedef struct
{
    DWORD timing, code, mask; /* timing 0: not configured */
    BYTE overrun, rxirq, reg[128], count;
    Frame buf[16];
} Port;
static int active, irq;
static Port ports[2];

static WORD check(BYTE b, BYTE p, Port **port)
{
    *port = &ports[(p - 1) & 1];
    return b ? 3 : !active ? 2 : p < 1 || p > 2 ? 4 : 0;
}
#define PORT(r) Port *q; WORD e = check(b, p, &q); if (e) return r

WORD CAN_GetDllVersion(void) { return 0x100; }
WORD CAN_TotalBoard(void) { return 1; }
uint64_t CAN_GetSystemFreq(void) { return 1000000; }

WORD CAN_GetBoardInf(BYTE b, DWORD *vid, DWORD *did, DWORD *svid, DWORD *sdid, DWORD *aux, DWORD *irqno)
{
    *vid = 0x1234; *did = 0x5678; *svid = 0x4321; *sdid = 0x8765; *aux = 1; *irqno = 10;
    return b ? 3 : 0;
}

WORD CAN_GetCardPortNum(BYTE b, BYTE *n) { *n = 2; return b ? 3 : 0; }
WORD CAN_ActiveBoard(BYTE b) { if (!b) active = 1; return b ? 3 : 0; }
WORD CAN_BoardIsActive(BYTE b) { return b ? 3 : active ? 0 : 2; }

WORD CAN_CloseBoard(BYTE b) { if (!b) active = irq = 0, memset(ports, 0, sizeof ports); return b ? 3 : 0; }

WORD CAN_Reset(BYTE b, BYTE p) { PORT(e); q->count = q->overrun = 0; return 0; }
WORD CAN_Init(BYTE b, BYTE p) { return CAN_Reset(b, p); }
WORD CAN_ClearSoftBuffer(BYTE b, BYTE p) { PORT(e); q->count = 0; return 0; }
WORD CAN_ClearDataOverrun(BYTE b, BYTE p) { PORT(e); q->overrun = 0; return 0; }

WORD CAN_ConfigWithoutStruct(BYTE b, BYTE p, DWORD code, DWORD mask, BYTE baud, BYTE bt0, BYTE bt1)
{
    PORT(e);
    if (baud > 8) return 11;
    q->code = code;
    q->mask = mask;
    q->timing = baud ? baud : 0x10000 | bt0 << 8 | bt1;
    return 0;
}

WORD CAN_EnableRxIrq(BYTE b, BYTE p) { PORT(e); q->rxirq = 1; return 0; }
WORD CAN_DisableRxIrq(BYTE b, BYTE p) { PORT(e); q->rxirq = 0; return 0; }
WORD CAN_RxIrqStatus(BYTE b, BYTE p, BYTE *s) { PORT(e); *s = q->rxirq; return 0; }
WORD CAN_InstallIrq(BYTE b) { if (!b && active) irq = 1; return CAN_BoardIsActive(b); }
WORD CAN_RemoveIrq(BYTE b) { if (!b) irq = 0; return CAN_BoardIsActive(b); }
WORD CAN_IrqStatus(BYTE b, BYTE *s) { *s = irq; return CAN_BoardIsActive(b); }

/* bits: 0 frames wait, 1 overrun, 2 transmit buffer free, 3 sent */
WORD CAN_Status(BYTE b, BYTE p, BYTE *s) { PORT(e); *s = 0x0C | (q->count > 0) | q->overrun << 1; return 0; }

WORD CAN_SendWithoutStruct(BYTE b, BYTE p, BYTE mode, DWORD id, BYTE rtr, BYTE dlen, BYTE *data)
{
    PORT(e);
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    Frame f = { mode, rtr, dlen < 8 ? dlen : 8, {0}, id & (mode ? 0x1FFFFFFF : 0x7FF), t.tv_sec * 1000000ULL + t.tv_nsec / 1000 };
    memcpy(f.data, data, rtr ? 0 : f.dlen);
    e = 17;
    for (Port *r = ports; r < ports + 2; r++)
    {
        if (r == q || !q->timing || r->timing != q->timing) continue;
        e = 0;
        if ((f.id ^ r->code) & ~r->mask) continue; /* mask bit 1: don't care */
        if (r->count == 16) r->overrun = 1;
        else r->buf[r->count++] = f;
    }
    return e;
}

WORD CAN_RxMsgCount(BYTE b, BYTE p) { PORT(0); return q->count; }

WORD CAN_ReceiveWithoutStruct(BYTE b, BYTE p, BYTE *mode, DWORD *id, BYTE *rtr, BYTE *dlen, BYTE *data, DWORD *hts, DWORD *lts)
{
    PORT(e);
    if (!q->count) return 21;
    Frame f = q->buf[0];
    memmove(q->buf, q->buf + 1, --q->count * sizeof f);
    *mode = f.mode; *id = f.id; *rtr = f.rtr; *dlen = f.dlen;
    memcpy(data, f.data, f.rtr ? 0 : f.dlen);
    *hts = f.ts >> 32; *lts = (DWORD)f.ts;
    return 0;
}

void CAN_OutputByte(BYTE b, BYTE p, WORD off, BYTE v) { PORT(); if (off < 128) q->reg[off] = v; }
BYTE CAN_InputByte(BYTE b, BYTE p, WORD off) { PORT(0); return off < 128 ? q->reg[off] : 0; }
