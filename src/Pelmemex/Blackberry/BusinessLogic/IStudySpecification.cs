/*
 * Contract for a specification that validates itself into a SpecificationResult.
 */
namespace Pelmemex.Blackberry.BusinessLogic
{
    public interface IStudySpecification
    {
        SpecificationResult Validate();
    }
}
