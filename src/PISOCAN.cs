/*
 * Exposes the native pisocan.dll library to .NET as static extern methods on one class, along with
 * integer constants and a byte-backed enum used alongside those calls. Every method goes straight
 * through platform invoke, with arguments marshaled by value or as pointers to caller variables
 * and arrays. The class holds no fields or state and checks no order of calls itself. Per-port
 * calls take both board and port as single bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace PISOCAN_Net
{
    /// <summary>
    /// The library is located by name on the first call to any of these methods. If it cannot be
    /// loaded, that call throws DllNotFoundException, and a missing export throws
    /// EntryPointNotFoundException.
    /// </summary>
    public class PISOCAN
    {
        #region Constant

        #region Error Code

        /// <summary>
        /// These codes are int and run from 0 to 24 without gaps, while most imports return ushort.
        /// Comparing a result with one of them widens the ushort to int, so CAN_Init(0, 1) ==
        /// _CAN_NoError compiles without a cast.
        /// </summary>
        public const int _CAN_NoError = 0;
        public const int _CAN_DriverError = 1;
        public const int _CAN_ActiveBoardError = 2;
        public const int _CAN_BoardNumberError = 3;
        public const int _CAN_PortNumberError = 4;
        public const int _CAN_ResetError = 5;
        public const int _CAN_SoftResetError = 6;
        public const int _CAN_InitError = 7;
        public const int _CAN_ConfigError = 8;
        public const int _CAN_SetACRError = 9;
        public const int _CAN_SetAMRError = 10;
        public const int _CAN_SetBaudRateError = 11;
        public const int _CAN_EnableRxIrqFailure = 12;
        public const int _CAN_DisableRxIrqFailure = 13;
        public const int _CAN_InstallIrqFailure = 14;
        public const int _CAN_RemoveIrqFailure = 15;
        public const int _CAN_TransmitBufferLocked = 16;
        public const int _CAN_TransmitIncomplete = 17;
        public const int _CAN_ReceiveBufferEmpty = 18;
        public const int _CAN_DataOverrun = 19;
        public const int _CAN_ReceiveError = 20;
        public const int _CAN_SoftBufferIsEmpty = 21;
        public const int _CAN_SoftBufferIsFull = 22;
        public const int _CAN_TimeOut = 23;
        public const int _CAN_InstallIsrError = 24;

        #endregion

        #region Baud Rate

        /// <summary>
        /// The underlying type is byte, so a value passed to CAN_ConfigWithoutStruct marshals as a
        /// single byte.
        /// </summary>
        [Flags]
        public enum BaudRate : byte
        {
            _0_user_define = 0,
            _1_CAN_10K = 1,
            _2_CAN_20K = 2,
            _3_CAN_50K = 3,
            _4_CAN_125K = 4,
            _5_CAN_250K = 5,
            _6_CAN_500K = 6,
            _7_CAN_800K = 7,
            _8_CAN_1000K = 8
        };

        #endregion

        #endregion

        #region Driver

        /// <summary>
        /// No CallingConvention or CharSet is set here or on any other import, so the platform
        /// default convention applies to each call.
        /// </summary>
        [DllImport("pisocan.dll")]
        public static extern ushort CAN_GetDllVersion();

        [DllImport("pisocan.dll")]
        public static extern ushort CAN_TotalBoard();

        /// <summary>
        /// Each out UInt32 is passed as a pointer to the caller's variable, which the native call
        /// fills. BoardNo is one byte, so board indexes above 255 cannot be expressed.
        /// </summary>
        [DllImport("pisocan.dll")]
        public static extern ushort CAN_GetBoardInf(
            Byte BoardNo,
            out UInt32 dwVID,
            out UInt32 dwDID,
            out UInt32 dwSVID,
            out UInt32 dwSDID,
            out UInt32 dwSAuxID,
            out UInt32 dwIrqNo);

        [DllImport("pisocan.dll")]
        public static extern ushort CAN_GetCardPortNum(
            Byte BoardNo, 
            out Byte bGetPortNum);

        #endregion

        #region Board Info & State

        [DllImport("pisocan.dll")]
        public static extern ushort CAN_ActiveBoard(Byte BoardNo);

        [DllImport("pisocan.dll")]
        public static extern ushort CAN_CloseBoard(Byte BoardNo);

        [DllImport("pisocan.dll")]
        public static extern ushort CAN_BoardIsActive(Byte BoardNo);

        #endregion

        #region Configure CAN controller

        [DllImport("pisocan.dll")]
        public static extern ushort CAN_Reset(
            Byte BoardNo,
            Byte Port);

        [DllImport("pisocan.dll")]
        public static extern ushort CAN_Init(
            Byte BoardNo,
            Byte Port);

        [DllImport("pisocan.dll")]
        public static extern ushort CAN_ConfigWithoutStruct(
            Byte BoardNo,
            Byte Port,
            UInt32 AccCode,
            UInt32 AccMask,
            BaudRate BaudRate,
            Byte BT0,
            Byte BT1);

        #endregion

        #region Interrupt

        [DllImport("pisocan.dll")]
        public static extern ushort CAN_EnableRxIrq(Byte BoardNo, Byte Port);

        [DllImport("pisocan.dll")]
        public static extern ushort CAN_DisableRxIrq(Byte BoardNo, Byte Port);

        /// <summary>
        /// bStatus is written through a pointer. The ushort return and the status byte are separate
        /// results.
        /// </summary>
        [DllImport("pisocan.dll")]
        public static extern ushort CAN_RxIrqStatus(
            Byte BoardNo, 
            Byte Port, 
            out Byte bStatus);

        /* Irq */

        [DllImport("pisocan.dll")]
        public static extern ushort CAN_InstallIrq(Byte BoardNo);

        [DllImport("pisocan.dll")]
        public static extern ushort CAN_RemoveIrq(Byte BoardNo);

        [DllImport("pisocan.dll")]
        public static extern ushort CAN_IrqStatus(
            Byte BoardNo, 
            out Byte bStatus);

        #endregion

        #region IO

        /* Polling status */
        [DllImport("pisocan.dll")]
        public static extern ushort CAN_Status(
            Byte BoardNo, 
            Byte Port, 
            out Byte bStatus);

        /* Send */

        [DllImport("pisocan.dll")]
        public static extern ushort CAN_SendWithoutStruct(
            Byte BoardNo,
            Byte Port,
            Byte Mode,
            UInt32 Id,
            Byte Rtr,
            Byte Dlen,
            [In, Out] Byte[] Data);

        /* Receive */

        [DllImport("pisocan.dll")]
        public static extern ushort CAN_RxMsgCount(
            Byte BoardNo, 
            Byte Port);

        /// <summary>
        /// Data is passed as a pointer to its first element with no length, so the native side
        /// learns nothing of its size. The caller must supply an array large enough for what the
        /// call writes, and [In, Out] keeps those writes visible in the managed array on return. A
        /// null array is sent as a null pointer. The two timestamp halves arrive as separate UInt32
        /// values.
        /// </summary>
        [DllImport("pisocan.dll")]
        public static extern ushort CAN_ReceiveWithoutStruct(
            Byte BoardNo,
            Byte Port,
            out Byte Mode,
            out UInt32 Id,
            out Byte Rtr,
            out Byte Dlen,
            [In, Out] Byte[] Data,
            out UInt32 H_MsgTimeStamps,
            out UInt32 L_MsgTimeStamps);

        /* Soft Buffer */

        [DllImport("pisocan.dll")]
        public static extern ushort CAN_ClearSoftBuffer(
            Byte BoardNo, 
            Byte Port);

        /* ClearDataOverrun */

        [DllImport("pisocan.dll")]
        public static extern ushort CAN_ClearDataOverrun(
            Byte BoardNo, 
            Byte Port);

        #endregion

        #region R/W register

        /* Reister */

        [DllImport("pisocan.dll")]
        public static extern void CAN_OutputByte(
            Byte BoardNo,
            Byte Port, 
            UInt16 wOffset,
            Byte bValue);

        /// <summary>
        /// Unlike the other imports in this class, this register helper and CAN_OutputByte return
        /// no status. CAN_InputByte returns the register byte itself, so there is no separate
        /// result to check.
        /// </summary>
        [DllImport("pisocan.dll")]
        public static extern Byte CAN_InputByte(
            Byte BoardNo,
            Byte Port, 
            UInt16 wOffset);

        #endregion

        #region System freq.(Hz)

        /// <summary>
        /// The value returns as one unsigned 64-bit integer, with no split into two halves as the
        /// receive timestamps have.
        /// </summary>
        [DllImport("pisocan.dll")]
        public static extern UInt64 CAN_GetSystemFreq();

        #endregion
    }
}
