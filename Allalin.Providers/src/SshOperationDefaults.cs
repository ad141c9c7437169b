using System.IO;
using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Allalin.Providers;

/// <summary>Opens one SFTP file stream after Allalin has validated and normalized the remote path.</summary>
public delegate Task<Stream> SftpReadStreamOpener(ISftpClient client, string path, CancellationToken cancellationToken);

/// <summary>Opens one willingly transferred SFTP file stream using a final, atomic replacement.</summary>
public delegate Task<Stream> SftpWriteStreamOpener(ISftpClient client, string path, CancellationToken cancellationToken);
