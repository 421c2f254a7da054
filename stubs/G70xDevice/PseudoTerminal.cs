// Stand-in for a unit's UART: a pseudo-terminal whose slave side the project opens like any serial port.
using System.Runtime.InteropServices;
using System.Text;

namespace G70xDevice
{
    public sealed class PseudoTerminal : IDisposable
    {
        const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0;
        const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int ptsname_r(int fd, byte[] buf, nint buflen);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buf, nint count);
        [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buf, nint count);
        [DllImport("libc", SetLastError = true)] static extern int poll(ref PollFd fds, nuint nfds, int timeout);
        [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);

        readonly int master, slave;
        readonly Func<string, IEnumerable<string>> answer;
        readonly Thread reader;
        volatile bool running = true;

        /// <summary>The slave's path, what the project opens as a UART</summary>
        public string SlavePath { get; }

        /// <summary>Hands each line ended by '\r' to answer and writes back its lines, each ended by '\r'</summary>
        public PseudoTerminal(Func<string, IEnumerable<string>> answer)
        {
            this.answer = answer;
            master = posix_openpt(O_RDWR | O_NOCTTY);
            // ptsname_r: units made at once on other threads would share ptsname's buffer
            byte[] name = new byte[128];
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0 || ptsname_r(master, name, name.Length) != 0)
                throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            SlavePath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));

            // held open so that the master never reads EIO, and raw so that no byte is echoed or changed
            slave = open(SlavePath, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, TCSANOW, termios);

            reader = new Thread(readLines) { IsBackground = true };
            reader.Start();
        }

        void readLines()
        {
            StringBuilder line = new();
            byte[] buf = new byte[512];
            while (running)
            {
                PollFd p = new() { fd = master, events = POLLIN };
                if (poll(ref p, 1, 50) <= 0 || (p.revents & POLLIN) == 0)
                    continue;
                nint n = read(master, buf, buf.Length);
                for (int i = 0; i < n; i++)
                {
                    char c = (char)buf[i];
                    if (c == '\n')
                        continue;
                    if (c != '\r')
                    {
                        line.Append(c);
                        continue;
                    }
                    StringBuilder reply = new();
                    foreach (var l in answer(line.ToString()))
                        reply.Append(l).Append('\r');
                    line.Clear();
                    byte[] bytes = Encoding.ASCII.GetBytes(reply.ToString());
                    if (bytes.Length > 0)
                        write(master, bytes, bytes.Length);
                }
            }
        }

        public void Dispose()
        {
            running = false;
            reader.Join();
            close(master);
        }
    }
}
