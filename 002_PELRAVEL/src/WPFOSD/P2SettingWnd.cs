namespace WPFOSD
{
    /// <summary>
    /// Setting dialog of hardware key P2. The caller sets P2ExecutePath before creating it and
    /// gets the chosen path through SetP2ExecutePath.
    /// </summary>
    public class P2SettingWnd : SettingWnd
    {
        public delegate void P2SettingDelegateMethod(string P2ExecutePath);

        public P2SettingDelegateMethod SetP2ExecutePath;

        public static string P2ExecutePath;

        public P2SettingWnd() : base("P2 Setting", P2ExecutePath)
        {
        }

        protected override void SetExecutePath(string ExecutePath)
        {
            SetP2ExecutePath(ExecutePath);
        }
    }
}
