/*
 * Keeps one persisted 2048-bit RSA key pair per client GUID in a Windows CSP key container, and
 * exports its public half or signs challenges with it.
 */
using System;
using System.Security.Cryptography;

namespace GatherLinkWindows {
 internal static class TrustedDeviceKeys {
  const int AesRsaProvider = 24;

  public static RSAParameters GetOrCreatePublicKey(string clientId) {
   // Without UseExistingKey, the container is created on the first call and reused afterwards.
   using(var rsa = new RSACryptoServiceProvider(2048, Parameters(clientId,false))) { rsa.PersistKeyInCsp = true; return rsa.ExportParameters(false); }
  }
  public static bool Exists(string clientId) {
   if(string.IsNullOrWhiteSpace(clientId)) return false;
   // With UseExistingKey, opening a missing container throws; like an invalid id, that reads as
   // false.
   try { using(var rsa = new RSACryptoServiceProvider(Parameters(clientId,true))) return rsa.KeySize >= 2048; }
   catch(CryptographicException) { return false; } catch(ArgumentException) { return false; }
  }
  public static byte[] Sign(string clientId, byte[] challenge) {
   using(var rsa = new RSACryptoServiceProvider(Parameters(clientId,true)))
   using(var sha = SHA256.Create()) return rsa.SignData(challenge,sha);
  }
  public static void Delete(string clientId) {
   if(string.IsNullOrWhiteSpace(clientId)) return;
   // Clearing PersistKeyInCsp before disposal removes the container.
   try { using(var rsa = new RSACryptoServiceProvider(Parameters(clientId,true))) rsa.PersistKeyInCsp=false; }
   catch(CryptographicException) {} catch(ArgumentException) {}
  }
  static CspParameters Parameters(string clientId,bool existingOnly) {
   Guid id; if(!Guid.TryParse(clientId,out id)) throw new ArgumentException("Invalid trusted device id","clientId");
   // The "N" format gives 32 hex digits without hyphens, so any casing or format of the same GUID
   // reaches the same container.
   var p=new CspParameters(AesRsaProvider){ KeyContainerName="VELMETIX-Link-"+id.ToString("N"), KeyNumber=1 };
   if(existingOnly) p.Flags |= CspProviderFlags.UseExistingKey;
   return p;
  }
 }
}
