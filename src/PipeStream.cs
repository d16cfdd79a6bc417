/*
 * Carries a byte stream over another stream as typed packets: each starts with an Int32 type;
 * Header is followed by an Int64 length, Data by an Int32 size and the bytes, Error by an Int32
 * size and UTF-16 text, while EOF and Abort carry nothing. Write and SetLength produce Data and
 * Header packets; Read parses packets, returns Data bytes and turns EOF, Abort and Error into end
 * of stream or exceptions. Aborted and EOF stay set once seen.
 */
using System;
using System.IO;

namespace WcfServiceLibrary
{
    public class PipeStream : Stream
    {
        private Stream pipe;
        private long? length = null;
        private long position = 0;
        /// <summary>
        /// Bytes still unread from the current Data packet, carried between Read calls.
        /// </summary>
        private int leftRead = 0;

        public bool Aborted { get; set; }
        public bool EOF { get; set; }

        public enum PacketType
        {
            Error = -1,
            EOF = 0,
            Data = 1,
            Header = 2,
            Abort = 3
        }

        public PipeStream(Stream pipe)
        {
            this.pipe = pipe;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void Flush()
        {
            pipe.Flush();
        }

        public override long Length
        {
            get
            {
                // Length is known only from a Header packet; if none has been seen, the next
                // packet on the pipe must be a Header or this throws.
                if (!length.HasValue)
                    ReadHeader();
                return length.Value;
            }
        }

        public override long Position
        {
            get
            {
                // Counts bytes returned by Read; Write does not advance it.
                return position;

            }
            set
            {
                throw new NotSupportedException();
            }
        }

        protected void ReadHeader()
        {
            // A second header read is refused, so this reads the pipe at most once.
            if (length.HasValue)
                throw new NotSupportedException();
            var reader = new BinaryReader(pipe);
            if (reader.ReadInt32() != (int)PacketType.Header)
                throw new NotSupportedException();
            length = reader.ReadInt64();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (EOF)
                return 0;
            if (Aborted)
                throw new AbortException();
            var reader = new BinaryReader(pipe);
            int read = 0;
            // Reads until count bytes are gathered, so one call can span several Data packets;
            // with count 100 and packets of 60 and 70 bytes it returns 100 and leaves 30 in
            // leftRead.
            while (read != count)
            {
                // Finishes a Data packet left partly read before parsing the next packet type.
                if (leftRead > 0)
                {
                    int r = pipe.Read(buffer, offset + read, Math.Min(leftRead, count - read));
                    read += r;
                    position += r;
                    leftRead -= r;
                    // A pipe ending inside a Data packet is an error, not end of stream.
                    if (r == 0)
                        throw new EndOfStreamException();
                    continue;
                }
                var type = (PacketType)reader.ReadInt32();
                switch (type)
                {
                    case PacketType.EOF:
                        // EOF returns what has been read so far, and every later read returns 0.
                        EOF = true;
                        return read;
                    case PacketType.Abort:
                        Aborted = true;
                        throw new AbortException();
                    case PacketType.Header:
                        // A Header may also arrive among Data packets and just updates Length.
                        length = reader.ReadInt64();
                        break;
                    case PacketType.Data:
                        // The packet's bytes are read at the top of the loop, and what does not fit
                        // into count is kept for the next Read.
                        leftRead = reader.ReadInt32();
                        break;
                    case PacketType.Error:
                        int jsonSize = reader.ReadInt32();
                        byte[] jsonData = reader.ReadBytes(jsonSize);
                        // The message bytes are decoded as UTF-16 and raised with StreamError.
                        throw new ResponseException(new Response() { Error = new Error() { Code = ErrorCode.StreamError, Message = System.Text.Encoding.Unicode.GetString(jsonData) } });
                    default:
                        throw new Exception("Unknown PacketType");
                }
            }
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            // Sending a Header packet is the only effect; the reading side reports the value as
            // Length.
            var writer = new BinaryWriter(pipe);
            writer.Write((int)PacketType.Header);
            writer.Write(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var writer = new BinaryWriter(pipe);
            // Each Write becomes one Data packet with its own size prefix.
            writer.Write((int)PacketType.Data);
            writer.Write(count);
            pipe.Write(buffer, offset, count);
        }
    }
}
