namespace CoreLogic
{
    public static class Statics
    {
        public static bool LoadingDevices;
        public static bool ShuttingDown;

        /// <summary>
        /// The value of name in a comma-separated list of name=value pairs, "" when it is absent.
        /// </summary>
        public static string Nv(string nameValueSettings, string name)
        {
            foreach (var pair in (nameValueSettings ?? "").Split(','))
            {
                var i = pair.IndexOf('=');
                if (i > 0 && pair.Substring(0, i).Trim() == name)
                    return pair.Substring(i + 1).Trim();
            }
            return "";
        }
    }
}
