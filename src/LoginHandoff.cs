/*
 * Checks a login handoff payload and swaps its port 26102 for the relay's local game port.
 */
using System.IO;
using System.Text;
namespace LanvaVan {
    public static class LoginHandoff {
        public static int PhysicalLength(int opcode, int declared) { return declared + (opcode == 0x8017 ? 2 : 0); }
        /// <summary>
        /// Layout: 2-byte little-endian name length n, n ASCII bytes equal to LocalGameName.Name,
        /// 2-byte port, 2-byte length w, then exactly w bytes. 36102 is written low byte first, as
        /// 0x06 then 0x8D.
        /// </summary>
        public static void Rewrite(byte[] payload) { if (payload.Length < 6) throw new IOException("HANDOFF_FORMAT_REJECTED"); int n = payload[0] | (payload[1] << 8); int portOffset = 2 + n; if (portOffset + 4 > payload.Length || Encoding.ASCII.GetString(payload, 2, n) != LocalGameName.Name || (payload[portOffset] | (payload[portOffset+1] << 8)) != 26102) throw new IOException("HANDOFF_TARGET_REJECTED"); int w = payload[portOffset+2] | (payload[portOffset+3] << 8); if (portOffset + 4 + w != payload.Length) throw new IOException("HANDOFF_LENGTH_REJECTED"); payload[portOffset] = (byte)(PlayerRelay.LocalGame & 255); payload[portOffset+1] = (byte)(PlayerRelay.LocalGame >> 8); }
    }
}
