namespace MITEVEX.Engine.UserInterface
{
    /// <summary>
    /// What the engine needs of the user interface, handed to the automations with their services.
    /// No caller uses any member of it.
    /// </summary>
    public class EngineRequiredUserInterface
    {
    }
}
