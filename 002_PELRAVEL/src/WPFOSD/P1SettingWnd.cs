namespace WPFOSD
{
    /// <summary>
    /// Setting dialog of hardware key P1. The caller sets P1ExecutePath before creating it and
    /// gets the chosen path through SetP1ExecutePath.
    /// </summary>
    public class P1SettingWnd : SettingWnd
    {
        public delegate void P1SettingDelegateMethod(string P1ExecutePath);

        public P1SettingDelegateMethod SetP1ExecutePath;

        public static string P1ExecutePath;

        public P1SettingWnd() : base("P1 Setting", P1ExecutePath)
        {
        }

        protected override void SetExecutePath(string ExecutePath)
        {
            SetP1ExecutePath(ExecutePath);
        }
    }
}
