using System.Text;
using P11UtilsLibrary.BaseEncoding;
using P11UtilsLibrary.EllipticCurve;
using Xunit;

namespace Server.Tests;

public class SignatureTests
{
    // The fixed key, signature and message of the self-test in MetaVerifyUtils.
    private const string Message = "Kalle anka Test test åäö 12345678910 ";
    private const string TrustedKey = "fRrmHCauMxbfsLS6PnWYtNrgge4R6Vcz9rhG577ckNWXoKVhS3mrWZAzeUvngLdbQGxZ1WCqWWU7DH2PTjf8fiN";
    private const string FixedSignature = "DnvBg7Wjc3W3DEpwmMdizywobEDz8QWsb3DedamBng9hXZ8sVjSfVCQ3JjgqusXvrrdfzCnqmC5ZQQiTqce8tLzT3A";

    [Fact]
    public void FixedSignatureVerifiesAndTamperingIsRejected()
    {
        Assert.True(Ecdsa.VerifyBase58Signature(Message, FixedSignature, TrustedKey));
        Assert.False(Ecdsa.VerifyBase58Signature(Message + " ", FixedSignature, TrustedKey));

        var bytes = Base58.Decode(FixedSignature);
        bytes[5] ^= 1;
        Assert.False(Ecdsa.VerifyBase58Signature(Message, Base58.Encode(bytes), TrustedKey));
        Assert.False(Ecdsa.VerifyBase58Signature(Message, "not base58 0OIl", TrustedKey));
    }

    [Fact]
    public void SignedDigestVerifiesAsByteMessage()
    {
        var key = new PrivateKey("secp256k1");
        var message = Encoding.UTF8.GetBytes("chained checksums");
        var signature = Ecdsa.SignHash(System.Security.Cryptography.SHA256.HashData(message), key);

        Assert.True(Ecdsa.VerifyBase58Signature(message, signature.ToBase58(), key.GetPublicKey().ToBase58()));
        Assert.False(Ecdsa.VerifyBase58Signature(message, signature.ToBase58(), new PrivateKey("secp256k1").GetPublicKey().ToBase58()));
    }

    [Fact]
    public void Base58DecodeOfInvalidTextIsEmpty()
    {
        Assert.Equal(new byte[] { 0, 0, 1, 2 }, Base58.Decode(Base58.Encode(new byte[] { 0, 0, 1, 2 })));
        Assert.Empty(Base58.Decode("0OIl"));
    }
}
