/*
 * Reports whether the game server accepts a TCP connection and, if it answers a status request,
 * the highest load it lists. Check connects with a 2.5 s limit, sets online, and reads one
 * greeting packet. It then sends the status request and reads up to four packets through
 * ReadPacket, looking for the F4 06 list. Failure after connecting leaves online true and load at
 * -1, and exceptions are logged, not thrown.
 */
using System;
using System.Net.Sockets;

namespace MuLauncher
{
    // Estado del servidor para la barra inferior: si acepta la conexion y,
    // si responde al pedido de estado, la carga mas alta informada.
    internal static class ServerStatus
    {
        // Lee un paquete C1/C2/C3/C4 con su cabecera de 2 o 3 bytes; null si falla.
        static byte[] ReadPacket(NetworkStream ns)
        {
            int t = ns.ReadByte();
            if (t < 0) return null;

            int len;
            byte[] head;
            // C1 and C3 use one length byte, and that length counts the header as well.
            if (t == 0xC1 || t == 0xC3)
            {
                int b2 = ns.ReadByte(); if (b2 < 0) return null;
                len = b2;
                head = new byte[] { (byte)t, (byte)b2 };
            }
            else if (t == 0xC2 || t == 0xC4)
            {
                // C2 and C4 use a big-endian 16-bit length: for example, C2 01 00 means a 256-byte
                // packet.
                int b2 = ns.ReadByte(), b3 = ns.ReadByte();
                if (b2 < 0 || b3 < 0) return null;
                len = (b2 << 8) | b3;
                head = new byte[] { (byte)t, (byte)b2, (byte)b3 };
            }
            else return null;

            // A length shorter than its own header marks a malformed packet.
            if (len < head.Length || len > 65535) return null;
            byte[] p = new byte[len];
            Array.Copy(head, p, head.Length);
            int got = head.Length;
            // Read may return fewer bytes than asked, so it loops; 0 means the peer closed the
            // connection.
            while (got < len)
            {
                int n = ns.Read(p, got, len - got);
                if (n <= 0) return null;
                got += n;
            }
            return p;
        }

        public static void Check(string host, int port, out bool online, out int load)
        {
            online = false; load = -1;
            if (string.IsNullOrEmpty(host)) return;
            try
            {
                using (TcpClient tc = new TcpClient())
                {
                    IAsyncResult ar = tc.BeginConnect(host, port, null, null);
                    // Gives up after 2500 ms with online still false.
                    if (!ar.AsyncWaitHandle.WaitOne(2500)) return;
                    // Throws if the connection failed, and the catch below logs it.
                    tc.EndConnect(ar);
                    online = true;

                    NetworkStream ns = tc.GetStream();
                    ns.ReadTimeout = 2500; ns.WriteTimeout = 2500;
                    // The server's first packet is read and discarded before the request is sent.
                    if (ReadPacket(ns) == null) return;

                    // C1 04 F4 06: pedido de la lista de estado
                    ns.Write(new byte[] { 0xC1, 0x04, 0xF4, 0x06 }, 0, 4);
                    // Other packets are skipped, and at most four are examined.
                    for (int k = 0; k < 4; k++)
                    {
                        byte[] p = ReadPacket(ns);
                        if (p == null) return;
                        // The index of the code byte after the 3-byte or 2-byte header.
                        int at = (p[0] == 0xC2 || p[0] == 0xC4) ? 3 : 2;
                        if (p.Length >= at + 4 && p[at] == 0xF4 && p[at + 1] == 0x06)
                        {
                            // The entry count follows F4 06 as a big-endian 16-bit value.
                            int n = (p[at + 2] << 8) | p[at + 3];
                            int mx = -1;
                            for (int i = 0; i < n; i++)
                            {
                                int o = at + 4 + i * 4;
                                // Stops when the load byte at o + 2 would fall outside the packet.
                                // For an 11-byte C2 packet, entry 0 at offset 7 is read, and entry
                                // 1 at offset 11 stops the loop.
                                if (o + 3 >= p.Length + 1) break;
                                int ld = p[o + 2];
                                // Loads above 100 are ignored, so load stays -1 if no entry has a
                                // valid value.
                                if (ld <= 100 && ld > mx) mx = ld;
                            }
                            load = mx;
                            return;
                        }
                    }
                }
            }
            catch (Exception ex) { Log.Write("Estado del servidor: " + ex.Message); }
        }
    }
}
