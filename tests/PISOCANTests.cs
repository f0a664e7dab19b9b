/*
 * Checks the driver against board 0, where frames sent on port 1 arrive on port 2. xUnit creates a
 * new instance for each test and calls Dispose afterwards, so board 0 is closed before the next
 * test starts. Open activates the board and configures both ports at 125K. Send transmits the
 * fixed payload 1, 2, 3 from port 1, and Receive reads one frame from port 2.
 */
using System;
using System.Threading;
using Xunit;
using static PISOCAN_Net.PISOCAN;

namespace PISOCAN_Net.Tests;

public class PISOCANTests : IDisposable
{
    #region Helpers

    /// <summary>
    /// Several tests expect an inactive board at the start, such as the error checks before Open in
    /// SendFrame and ReceiveInterrupts. Closing the board here provides that.
    /// </summary>
    public void Dispose()
    {
        CAN_CloseBoard(0);
    }

    static void Ok(ushort error)
    {
        Assert.Equal(_CAN_NoError, error);
    }

    /// <summary>
    /// By default the code is 0 and the mask is 0xFFFFFFFF. The final arguments 0x03 and 0x1C are
    /// passed as they stand.
    /// </summary>
    static void Config(Byte port, BaudRate rate, UInt32 code = 0, UInt32 mask = 0xFFFFFFFF)
    {
        Ok(CAN_ConfigWithoutStruct(0, port, code, mask, rate, 0x03, 0x1C));
    }

    static void Open()
    {
        Ok(CAN_ActiveBoard(0));
        Config(1, BaudRate._4_CAN_125K);
        Config(2, BaudRate._4_CAN_125K);
    }

    static ushort Send(UInt32 id, Byte mode = 0, Byte rtr = 0)
    {
        return CAN_SendWithoutStruct(0, 1, mode, id, rtr, 3, new Byte[] { 1, 2, 3 });
    }

    /// <summary>
    /// With data null, the frame goes into a scratch buffer. Passing an error code lets a test
    /// expect a failure. The result is {id, mode, rtr, dlen, timestamp}, where index 4 is high
    /// &lt;&lt; 32 | low.
    /// </summary>
    static UInt64[] Receive(Byte[] data = null, ushort error = _CAN_NoError)
    {
        Byte mode, rtr, dlen;
        UInt32 id, high, low;
        Assert.Equal(error, CAN_ReceiveWithoutStruct(0, 2, out mode, out id, out rtr, out dlen, data ?? new Byte[8], out high, out low));
        return new UInt64[] { id, mode, rtr, dlen, (UInt64)high << 32 | low };
    }

    #endregion

    [Fact]
    public void DriverAndBoardInformation()
    {
        Assert.NotEqual(0, CAN_GetDllVersion());
        Assert.Equal(1, CAN_TotalBoard());
        UInt32 vid, did, svid, sdid, aux, irq;
        Ok(CAN_GetBoardInf(0, out vid, out did, out svid, out sdid, out aux, out irq));
        // The product is nonzero only if vendor ID, device ID and IRQ are each nonzero.
        Assert.NotEqual(0u, vid * did * irq);
        Byte ports;
        Ok(CAN_GetCardPortNum(0, out ports));
        Assert.Equal(2, ports);
        // Board 1 is rejected because only one board is present.
        Assert.Equal(_CAN_BoardNumberError, CAN_GetCardPortNum(1, out ports));
    }

    [Fact]
    public void OpenAndCloseBoard()
    {
        Assert.Equal(_CAN_BoardNumberError, CAN_ActiveBoard(1));
        Ok(CAN_ActiveBoard(0));
        Ok(CAN_BoardIsActive(0));
        Ok(CAN_CloseBoard(0));
        Assert.Equal(_CAN_ActiveBoardError, CAN_BoardIsActive(0));
        Assert.Equal(_CAN_ActiveBoardError, CAN_Reset(0, 1));
    }

    [Fact]
    public void SetPortUp()
    {
        Open();
        Assert.Equal(_CAN_PortNumberError, CAN_Init(0, 3));
        Assert.Equal(_CAN_SetBaudRateError, CAN_ConfigWithoutStruct(0, 2, 0, 0, (BaudRate)9, 0, 0));
        Ok(CAN_Init(0, 2));
        // Port 2 now runs at the user-defined rate while port 1 is still at 125K. The ports
        // differ, so the next send does not complete.
        Config(2, BaudRate._0_user_define, 0x100, 0x0FF);
        Assert.Equal(_CAN_TransmitIncomplete, Send(0x1A3));
        Config(1, BaudRate._0_user_define);
        Ok(Send(0x1A3));
        Ok(Send(0x2A3));
        // Both frames were sent, but port 2's code and mask let only one of them through.
        // CAN_Reset then empties the count.
        Assert.Equal(1, CAN_RxMsgCount(0, 2));
        Ok(CAN_Reset(0, 2));
        Assert.Equal(0, CAN_RxMsgCount(0, 2));
    }

    [Fact]
    public void SendFrame()
    {
        Ok(CAN_ActiveBoard(0));
        // The board is active but its ports are not yet configured, so the send cannot complete.
        Assert.Equal(_CAN_TransmitIncomplete, Send(0x1A3));
        Open();
        Ok(Send(0x12345678, 1));
        Ok(Send(0x1A3, 0, 1));
        Byte[] data = new Byte[8];
        // Frames come back in the order they were sent. The 3 payload bytes fill the buffer's
        // start and the rest stays zero.
        Assert.Equal(new UInt64[] { 0x12345678, 1, 0, 3 }, Receive(data)[..4]);
        Assert.Equal(new Byte[] { 1, 2, 3, 0, 0, 0, 0, 0 }, data);
        data = new Byte[8];
        Assert.Equal(new UInt64[] { 0x1A3, 0, 1 }, Receive(data)[..3]);
        // For the remote frame, the buffer is left all zero.
        Assert.Equal(new Byte[8], data);
    }

    [Fact]
    public void ReceiveFrames()
    {
        Open();
        Byte status;
        Receive(null, _CAN_SoftBufferIsEmpty);
        // Twenty frames are sent without any being read, which changes port 2's status to 0x0F.
        for (UInt32 i = 0; i < 20; i++)
            Ok(Send(i));
        Ok(CAN_Status(0, 2, out status));
        Assert.Equal(0x0F, status);
        Ok(CAN_ClearDataOverrun(0, 2));
        // After the overrun is cleared, the oldest frame still available has ID 0.
        Assert.Equal(0ul, Receive()[0]);
        Ok(CAN_ClearSoftBuffer(0, 2));
        Assert.Equal(0, CAN_RxMsgCount(0, 2));
        Ok(CAN_Status(0, 2, out status));
        Assert.Equal(0x0C, status);
    }

    [Fact]
    public void ReceiveInterrupts()
    {
        Assert.Equal(_CAN_ActiveBoardError, CAN_InstallIrq(0));
        Open();
        Byte board, port;
        Ok(CAN_InstallIrq(0));
        Ok(CAN_EnableRxIrq(0, 2));
        Ok(CAN_IrqStatus(0, out board));
        Ok(CAN_RxIrqStatus(0, 2, out port));
        // The board and port flags sum to 2 while the interrupt is installed and enabled. Below,
        // they sum to 0 after it is removed.
        Assert.Equal(2, board + port);
        Ok(CAN_DisableRxIrq(0, 2));
        Ok(CAN_RemoveIrq(0));
        Ok(CAN_IrqStatus(0, out board));
        Ok(CAN_RxIrqStatus(0, 2, out port));
        Assert.Equal(0, board + port);
    }

    [Fact]
    public void ControllerRegisters()
    {
        Open();
        // A byte written at offset 4 of port 1 reads back unchanged. The same offset on port 2
        // reads 0, so the write affects only port 1.
        CAN_OutputByte(0, 1, 4, 0x5A);
        Assert.Equal(0x5A, CAN_InputByte(0, 1, 4));
        Assert.Equal(0, CAN_InputByte(0, 2, 4));
    }

    [Fact]
    public void SystemFrequencyTurnsTimeStampsIntoTime()
    {
        Open();
        Ok(Send(1));
        // The two frames are sent 200 ms apart. Their timestamp difference divided by the system
        // frequency must therefore fall between 0.19 s and 1.0 s.
        Thread.Sleep(200);
        Ok(Send(2));
        UInt64 first = Receive()[4];
        double seconds = (Receive()[4] - first) / (double)CAN_GetSystemFreq();
        Assert.InRange(seconds, 0.19, 1.0);
    }
}
