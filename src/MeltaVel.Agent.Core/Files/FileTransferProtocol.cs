/*
 * Lists three ways files can be transferred: HTTPS, SFTP or local.
 */
namespace MeltaVel.Agent.Core.Files;

public enum FileTransferProtocol
{
    Https,
    Sftp,
    Local
}
