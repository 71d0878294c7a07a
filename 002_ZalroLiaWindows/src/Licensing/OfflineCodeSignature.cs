using System.Buffers;
using System.ComponentModel;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using ZalroLia.Core.Licensing;

namespace ZalroLia.Windows.Licensing;

/// <summary>
/// Pairs whether an offline code signature was accepted with its description.
/// </summary>
internal sealed record OfflineCodeSignature(bool Accepted, string Description);
