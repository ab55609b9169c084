/*
 * Contract to verify import input, import plates, and expose the import specification.
 */
using PrilaLix;
using System.Collections.Generic;

namespace Pelmemex.Blackberry.BusinessLogic
{
    public interface IStudyImportService
    {
        bool Verify();
        List<Plate> Import();
        IStudySpecification ImportSpecification { get; }
    }
}
