/*
 * Stores and reads the signing key record in the Integrity table. Activate encrypts the private
 * signing key before staging a new row, and Save commits it. GetIntegrityData reads the row with
 * the highest Id and returns a copy that holds the decrypted key. The factory returns null when
 * the context is not operational.
 */
using EFDataAccessLibrary.Contexts;
using EFDataAccessLibrary.Models;

namespace EFDataAccessLibrary.Repositories;

public sealed class IntegrityRepositoryFactory
{
    private readonly EFContext _efContext;

    public IntegrityRepositoryFactory(EFContext efContext)
    {
        _efContext = efContext;
    }

    public IntegrityRepository? Create()
    {
        if (!_efContext.IsOperational)
        {
            return null;
        }

        return new IntegrityRepository(_efContext);
    }
}

public sealed class IntegrityRepository
{
    private readonly EFContext _efContext;

    public IntegrityRepository(EFContext efContext)
    {
        _efContext = efContext;
    }

    public void Activate(byte[] privateSigningKey, byte[] publicSigningKey, byte[] lorlemexPublicKey, byte[] lorlemexApprovalSignature, DateTime approvalTimestamp, string organization)
    {
        var encryptedKey = P11UtilsLibrary.Encryption.SymmetricEncryption.Encrypt(privateSigningKey);
        _efContext.Integrity.Add(new Integrity(0, approvalTimestamp, organization, encryptedKey, publicSigningKey, lorlemexPublicKey, lorlemexApprovalSignature));
    }

    public Integrity? GetIntegrityData()
    {
        var IntData = _efContext.Integrity.OrderByDescending(a => a.Id).FirstOrDefault();
        if (IntData != null)
        {
            // A stored key of exactly 32 bytes is treated as plaintext and returned as is; any
            // other length is decrypted.
            var privKey = (IntData.PrivateSigningKey.Length == 32) ? IntData.PrivateSigningKey : P11UtilsLibrary.Encryption.SymmetricEncryption.Decrypt(IntData.PrivateSigningKey);
            // Builds a new Integrity rather than changing the loaded one, so the loaded entity
            // keeps its stored key bytes.
            return new Integrity(IntData.Id, IntData.Timestamp, IntData.Organization, privKey, IntData.PublicSigningKey, IntData.LorlemexPublicKey, IntData.LorlemexApprovalSignature);
        }

        return null;
    }

    public void Save()
    {
        _efContext.SaveChanges();
    }
}
