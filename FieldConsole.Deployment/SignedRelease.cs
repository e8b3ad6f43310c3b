/*
 * Holds a base64 payload and its base64 signature, the envelope Verify parses.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace FieldConsole.Deployment;

public sealed record SignedRelease(string Payload, string Signature);
