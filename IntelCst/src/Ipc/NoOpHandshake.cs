/*
 * Handshake strategy that finishes at once, reading and writing nothing, so the pipe carries
 * traffic as soon as a client connects.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Ipc
{
    class NoOpHandshake : IHandshakeStrategy
    {
        public Task DoHandshake(StreamReader reader, StreamWriter writer, CancellationToken stoppingToken)
        {
            return Task.CompletedTask;
        }
    }
}
