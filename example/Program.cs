// Sends a frame from port 1 and reads it back on port 2.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using static PISOCAN_Net.PISOCAN;

if (args.Length == 0)
{
    Console.WriteLine("usage: example ID [BYTE ...] (hex, 0 to 8 bytes)");
    return;
}
// The first argument is the frame ID in hex. The other variables only receive driver output.
UInt32 id = UInt32.Parse(args[0], NumberStyles.HexNumber), vid, did, svid, sdid, aux, irq, high, low;
// Each remaining argument is one data byte in hex. With only an ID given, args[1..] is empty, so a
// frame with no data bytes is sent.
Byte[] data = Array.ConvertAll(args[1..], a => Byte.Parse(a, NumberStyles.HexNumber));
Byte ports, status, mode, rtr, dlen;
Check(CAN_GetBoardInf(0, out vid, out did, out svid, out sdid, out aux, out irq));
Check(CAN_GetCardPortNum(0, out ports));
Console.WriteLine($"driver {CAN_GetDllVersion():X}, {CAN_TotalBoard()} board(s); board 0: IDs {vid:X} {did:X} {svid:X} {sdid:X} {aux:X}, IRQ {irq}, {ports} ports");
Check(CAN_ActiveBoard(0));
for (Byte port = 1; port <= 2; port++)
{
    Check(CAN_Reset(0, port));
    Check(CAN_Init(0, port));
    Check(CAN_ConfigWithoutStruct(0, port, 0, 0xFFFFFFFF, BaudRate._4_CAN_125K, 0, 0));
}
Check(CAN_InstallIrq(0));
Check(CAN_EnableRxIrq(0, 2));
// IDs above 0x7FF do not fit in 11 bits, so they go out with mode 1. For example, 0x1A3 is sent
// with mode 0 and 0x12345678 with mode 1.
Check(CAN_SendWithoutStruct(0, 1, (Byte)(id > 0x7FF ? 1 : 0), id, 0, (Byte)data.Length, data));
Check(CAN_Status(0, 2, out status));
Console.WriteLine($"port 2: status {status:X}, {CAN_RxMsgCount(0, 2)} frame(s)");
// A fresh 8-byte buffer holds the received payload. Only the first dlen bytes are printed.
data = new Byte[8];
Check(CAN_ReceiveWithoutStruct(0, 2, out mode, out id, out rtr, out dlen, data, out high, out low));
// The two timestamp halves are joined into one 64-bit count and divided by the system frequency. A
// count of 2000000 at a frequency of 1000000 prints 2.000000 s.
Console.WriteLine($"received {id:X}, {(mode == 1 ? 29 : 11)}-bit {(rtr == 1 ? "remote" : "data")} frame [{BitConverter.ToString(data, 0, dlen)}] at {((UInt64)high << 32 | low) / (double)CAN_GetSystemFreq():F6} s");
Check(CAN_RemoveIrq(0));
Check(CAN_CloseBoard(0));

// Check reports the failing call's function name, taken from the captured argument text up to its
// first '('. It does not stop the program, so later calls still run.
static void Check(ushort code, [CallerArgumentExpression("code")] string call = "")
{
    if (code != _CAN_NoError)
        Console.WriteLine($"{call.Split('(')[0]}: error {code}");
}
