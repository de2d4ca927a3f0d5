namespace KWL_Update
{
    /// <summary>
    /// Fehleranzeige: Update nicht moeglich; die Schaltflaeche (Beenden) loest OnSelectionNext aus, Form1 schliesst dann.
    /// </summary>
    public class ErrorPanel : IntroPanel
    {
        public ErrorPanel()
            : base("Fehler", "UpdateNichtMoeglich", "Beenden")
        {
        }
    }
}
