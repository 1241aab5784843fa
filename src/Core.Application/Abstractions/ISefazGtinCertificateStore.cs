/*
 * Declares status lookup, save and removal for one stored certificate, since none of the calls
 * takes an identifier. Saving takes the file name, raw bytes and password together and returns the
 * new status.
 */
using Core.Domain.Settings;

namespace Core.Application.Abstractions;

public interface ISefazGtinCertificateStore
{
    Task<SefazGtinCertificateStatus> GetStatusAsync(CancellationToken cancellationToken);

    Task<SefazGtinCertificateStatus> SaveAsync(
        string fileName,
        byte[] certificateBytes,
        string password,
        CancellationToken cancellationToken);

    Task RemoveAsync(CancellationToken cancellationToken);
}
