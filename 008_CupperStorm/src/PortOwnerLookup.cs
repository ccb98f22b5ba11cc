/*
 * Finds the local process that is listening on a given TCP port by reading the Windows TCP tables
 * through GetExtendedTcpTable, then turns the owning PID into a readable description.
 * DescribeOwner asks FindListenerPid, which checks the IPv4 table first and the IPv6 table only
 * when IPv4 has no match. Each table is copied into an unmanaged buffer, walked row by row and
 * then freed. Only the first listening row whose local port matches is used.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;

namespace CupperStorm
{
    /// <summary>
    /// Windows の IP Helper API（GetExtendedTcpTable）を用い、指定ポートで LISTEN しているプロセスの
    /// PID / プロセス名 / 実行ファイルパスを解決する内部ユーティリティ。
    /// </summary>
    internal static class PortOwnerLookup
    {
        private const int TCP_TABLE_OWNER_PID_ALL = 5;
        private const int AF_INET = 2;
        private const int AF_INET6 = 23;
        private const int TcpStateListen = 2;
        /// <summary>
        /// Byte size of one IPv6 owner-PID row. IPv4 rows instead use the marshalled size of
        /// MibTcpRowOwnerPid, which is six uints or 24 bytes.
        /// </summary>
        private const int Tcp6RowSize = 56;

        [StructLayout(LayoutKind.Sequential)]
        private struct MibTcpRowOwnerPid
        {
            public uint State;
            public uint LocalAddr;
            public uint LocalPort;
            public uint RemoteAddr;
            public uint RemotePort;
            public uint OwningPid;
        }

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(
            IntPtr pTcpTable,
            ref int dwOutBufLen,
            bool sort,
            int ipVersion,
            int tableClass,
            int reserved);

        /// <summary>
        /// 指定ポートで LISTEN しているプロセスの説明（"PID / プロセス名 / 実行ファイル"）を返す。
        /// IPv4 / IPv6 の双方を走査し、見つからなければ null。
        /// </summary>
        public static string DescribeOwner(int port)
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            int? pid = FindListenerPid(port);
            if (pid == null)
            {
                return null;
            }

            string name = "(不明)";
            string path = "(取得不可)";
            try
            {
                using Process proc = Process.GetProcessById(pid.Value);
                name = proc.ProcessName;
                try
                {
                    // Reading the main module can throw. The process name is still reported in
                    // that case, and the path shows the exception's type name.
                    path = proc.MainModule?.FileName ?? "(取得不可)";
                }
                catch (Exception ex)
                {
                    path = "(取得不可: " + ex.GetType().Name + ")";
                }
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process with that PID is
                // running, so only the PID is reported.
                return $"PID {pid.Value}（プロセスは既に終了）";
            }

            return $"PID {pid.Value} / {name} / {path}";
        }

        private static int? FindListenerPid(int port)
        {
            return FindListenerPid(port, AF_INET) ?? FindListenerPid(port, AF_INET6);
        }

        private static int? FindListenerPid(int port, int family)
        {
            int size = 0;
            // This first call passes no buffer and is made only to learn the required size in
            // bytes.
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, TCP_TABLE_OWNER_PID_ALL, 0);
            if (size <= 0)
            {
                return null;
            }

            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // Any nonzero status from the real call makes this address family report no
                // listener.
                if (GetExtendedTcpTable(buffer, ref size, false, family, TCP_TABLE_OWNER_PID_ALL, 0) != 0)
                {
                    return null;
                }

                // The table starts with a 4-byte row count, and the rows follow directly after it.
                int count = Marshal.ReadInt32(buffer);
                int rowSize = family == AF_INET6 ? Tcp6RowSize : Marshal.SizeOf<MibTcpRowOwnerPid>();
                IntPtr rowPtr = IntPtr.Add(buffer, 4);
                for (int i = 0; i < count; i++)
                {
                    MibTcpRowOwnerPid row = family == AF_INET6
                        ? ReadTcp6Row(rowPtr)
                        : Marshal.PtrToStructure<MibTcpRowOwnerPid>(rowPtr);
                    // The pointer moves on before the filters run, so rows that are skipped still
                    // advance to the next entry.
                    rowPtr = IntPtr.Add(rowPtr, rowSize);

                    if (row.State != TcpStateListen)
                    {
                        continue;
                    }
                    if (ToHostPort(row.LocalPort) == port)
                    {
                        return (int)row.OwningPid;
                    }
                }

                return null;
            }
            finally
            {
                // Frees the unmanaged buffer on every exit, including the early return and a
                // match.
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Only port, state and PID are copied, because the lookup uses nothing else; the address
        /// fields stay zero.
        /// </summary>
        private static MibTcpRowOwnerPid ReadTcp6Row(IntPtr rowPtr)
        {
            // MIB_TCP6ROW_OWNER_PID: dwLocalPort は 20、dwState は 48、dwOwningPid は 52 バイト目
            return new MibTcpRowOwnerPid
            {
                LocalPort = (uint)Marshal.ReadInt32(rowPtr, 20),
                State = (uint)Marshal.ReadInt32(rowPtr, 48),
                OwningPid = (uint)Marshal.ReadInt32(rowPtr, 52)
            };
        }

        private static int ToHostPort(uint localPort)
        {
            // MIB_TCPROW_OWNER_PID.dwLocalPort はネットワークオーダー（下位 2 バイトのみ有効）
            ushort port = (ushort)(localPort & 0xFFFF);
            // Example: port 50000 (0xC350) is stored as bytes C3 50, so the low word reads as
            // 0x50C3. Swapping it gives 0xC350 as a negative short, and the mask turns that into
            // 50000 rather than -15536.
            return IPAddress.NetworkToHostOrder((short)port) & 0xFFFF;
        }
    }
}
