/*
 * Declares an internal class with no fields, whose only member is a constructor with an empty
 * body.
 */
namespace MITEVEX.Engine.Exchanges.GateIO;

internal class GateIOFunctionalTester
{
    public GateIOFunctionalTester()
    {
        
    }
}
