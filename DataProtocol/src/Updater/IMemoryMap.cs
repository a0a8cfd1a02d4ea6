using System.Collections.Generic;
using DataProtocol.Parser;

namespace DataProtocol.Updater
{
    /// <summary>
    /// The pages of a memory area.
    /// </summary>
    public interface IMemoryMap
    {
        List<Page> GetPages();

        Page GetNext();
    }
}
