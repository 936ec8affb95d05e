/*
 * Holds a P-256 key pair so that integration sign-in results sealed by the server can be opened on
 * this device. The server combines an ephemeral key with this public key through ECDH, derives an
 * AES-256 key with HKDF-SHA256 and the shared Info label, and sends epk, iv and
 * ciphertext-plus-tag in base64url. Open reverses that, and SealForTest reproduces the server
 * side.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Pelnotro.Native;

/// <summary>
/// Keeps the app's private key in memory on this device and lets the PELNOTRO server seal
/// integration sign-in results to the matching public key.
/// </summary>
public sealed class SealedBox : IDisposable
{
	/// <summary>
	/// Both Open and SealForTest use this HKDF info label, so any change must be made on both
	/// sides.
	/// </summary>
	private static readonly byte[] Info = Encoding.ASCII.GetBytes("pelnotro-integration-v1");
	/// <summary>
	/// A new key pair is generated for each instance and lives only in memory until Dispose.
	/// </summary>
	private readonly ECDiffieHellman key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

	public string PublicKey
	{
		get
		{
			var q = key.ExportParameters(false).Q;
			// The public key is the uncompressed point 0x04‖X‖Y, 65 bytes, which is 87 base64url
			// characters.
			return Base64Url(new byte[] { 0x04 }.Concat(q.X!).Concat(q.Y!).ToArray());
		}
	}

	/// <summary>Decrypts the box PELNOTRO's server produced; a bad box raises <see cref="PelnotroCloudException"/>.</summary>
	public JsonElement Open(JsonElement sealedBox)
	{
		try
		{
			var ephemeral = FromBase64Url(sealedBox.GetProperty("epk").GetString()!);
			var iv = FromBase64Url(sealedBox.GetProperty("iv").GetString()!);
			var body = FromBase64Url(sealedBox.GetProperty("data").GetString()!);
			// 65 is 1 + 32 + 32 for an uncompressed P-256 point; at least 17 body bytes means one
			// ciphertext byte plus the 16-byte tag.
			if (ephemeral.Length != 65 || ephemeral[0] != 4 || iv.Length != 12 || body.Length < 17)
				throw new CryptographicException("Malformed sealed box.");
			using var peer = ECDiffieHellman.Create(new ECParameters
			{
				Curve = ECCurve.NamedCurves.nistP256,
				Q = new ECPoint { X = ephemeral[1..33], Y = ephemeral[33..] },
			});
			var secret = key.DeriveRawSecretAgreement(peer.PublicKey);
			// The salt is empty and the 32-byte output makes this AES-256.
			var aesKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, [], Info);
			var plain = new byte[body.Length - 16];
			using var gcm = new AesGcm(aesKey, 16);
			// The last 16 bytes are the tag, and a mismatch throws a CryptographicException
			// subtype that the catch below maps.
			gcm.Decrypt(iv, body[..^16], body[^16..], plain);
			using var document = JsonDocument.Parse(plain);
			return document.RootElement.Clone();
		}
		catch (Exception ex) when (ex is CryptographicException or FormatException or KeyNotFoundException
			or InvalidOperationException or JsonException)
		{
			// Malformed encoding, missing fields, bad points, tag failures and invalid JSON all
			// map to this single error.
			throw new PelnotroCloudException("invalid_sealed", "The sign-in result could not be decrypted. Start the sign-in again.");
		}
	}

	/// <summary>Test helper: what the server does, so the round trip is exercised without a network.</summary>
	public static JsonElement SealForTest(string appPublicKey, object payload)
	{
		var peer = FromBase64Url(appPublicKey);
		using var server = ECDiffieHellman.Create(new ECParameters
		{
			Curve = ECCurve.NamedCurves.nistP256,
			Q = new ECPoint { X = peer[1..33], Y = peer[33..] },
		});
		using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
		var aesKey = HKDF.DeriveKey(HashAlgorithmName.SHA256,
			ephemeral.DeriveRawSecretAgreement(server.PublicKey), 32, [], Info);
		var iv = RandomNumberGenerator.GetBytes(12);
		var plain = JsonSerializer.SerializeToUtf8Bytes(payload);
		var cipher = new byte[plain.Length];
		var tag = new byte[16];
		using var gcm = new AesGcm(aesKey, 16);
		gcm.Encrypt(iv, plain, cipher, tag);
		var q = ephemeral.ExportParameters(false).Q;
		var epk = Base64Url([0x04, .. q.X!, .. q.Y!]);
		return JsonSerializer.SerializeToElement(new { epk, iv = Base64Url(iv), data = Base64Url([.. cipher, .. tag]) });
	}

	public static string Base64Url(byte[] bytes) =>
		Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

	public static byte[] FromBase64Url(string text)
	{
		var padded = text.Replace('-', '+').Replace('_', '/');
		// Padding is restored to a multiple of four, so 87 characters get one "=".
		return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
	}

	public void Dispose() => key.Dispose();
}
