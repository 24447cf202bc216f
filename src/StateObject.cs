/*
 * Holds per-connection state: the socket, a fixed-size receive buffer, a byte count, a packet and
 * a role, plus a number from a shared counter.
 */
using System.Net.Sockets;

namespace ArtemisAway {
	class StateObject {
		public Socket workSocket;
		public readonly byte[] buffer;
		public int bytesRead;
		public AwayTeamPacket packet;
		public int role = -1;
		public int clientNumber;
		public static int lastClientNumber = 0;

		// Constructor
		public StateObject(int bufferSize, Socket socket) {
			this.workSocket = socket;
			buffer = new byte[bufferSize];
			// Both fields get the incremented counter, so the first instance is numbered 1 and the
			// second 2.
			clientNumber = lastClientNumber = (lastClientNumber + 1);
		}
	}
}
