using System;
using System.Collections.Generic;

namespace Obtanix.Sid
{
  public interface ISidDocumentProvider : IDisposable
  {
    /// <summary>
    /// Indicates that the SidDocumentProvider implementation only has one SidDocument and will always return it
    /// regardless of the identifier or specification specified by the caller
    /// </summary>
    bool IsOneAndOnlySidProvider { get; }
    ISidDocument GetSidDocument(ApplicationIdentifier identifier);
    Dictionary<string, ISidDocument> GetAllCompatibleSidDocuments(string[] specifications);
    List<ISidDocument> GetFirstCompatibleSidDocuments(string[] specifications);

    SidFileProperties[] GetSidFileProperties();

    /// <summary>
    /// Creates a new sid document object from the given sid file path.
    /// </summary>
    /// <param name="sidFilePath">The sid file path.</param>
    ISidDocument OpenSidDocument(string sidFilePath);

    void ReadSidFile(ISidReader _sidReader, ApplicationIdentifier ApplicationId);
  }
}
