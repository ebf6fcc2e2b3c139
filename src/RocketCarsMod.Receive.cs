using Unity.Netcode;

namespace BeetleballRocketCars {
    public sealed partial class RocketCarsMod {
        /// <summary>
        /// Only decodes and queues, so packets are handled in OnUpdate with the rest of the mod's
        /// state, at most 128 a frame. A message that does not decode is dropped.
        /// </summary>
        private void Receive(ulong sender, FastBufferReader reader) {
            int length = reader.Length - reader.Position;
            // Anything shorter than a header or longer than the protocol allows cannot decode, so
            // no buffer is made for it.
            if (length < 6 || length > Protocol.MaximumBytes) return;
            byte[] bytes = new byte[length];
            reader.ReadBytesSafe(ref bytes, length);
            if (Protocol.TryDecode(bytes, out Packet? packet) && packet != null) inbox.Enqueue((sender, packet));
        }
    }
}
