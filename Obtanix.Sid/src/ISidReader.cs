/*
 * SID file reader that delivers progress, the finished document or an error through events, not
 * return values.
 */
using System;

namespace Obtanix.Sid
{
  public interface ISidReader
  {
    event ProgressDelegate ProgressChanged;
    event Action<ISidDocument> Finished;
    event Action<string> Error;
    void IsSidAvailable(Action<bool> isSidAvailableDelegate);
    void Read(string sidFilePath);
  }
}
