/*
 * Record pairing a row's value dictionary with its event sequence, file byte span and tier.
 */
using System.Collections.Generic;

namespace Lanrera.Windows.AppStatus;

internal sealed record BufferedRow(
    long EventSeq,
    string FileUrl,
    long ByteOffset,
    int Length,
    string Tier,
    Dictionary<string, object> Row);
