using System.Net.Sockets;

namespace ArtemisAway {
	class StateObject {
		public Socket workSocket;
		public readonly byte[] buffer;
		public int bytesRead;
		public AwayTeamPacket packet;
		public int role = -1;
		public int c;
		public static int c_index = 0;

		// Constructor
		public StateObject(int bufferSize, Socket socket) {
			this.workSocket = socket;
			buffer = new byte[bufferSize];
			c = c_index = (c_index + 1);
		}
	}
}
