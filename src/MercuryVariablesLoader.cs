/*
 * The static initializer of this singleton hands Variables.xml and the executing assembly to
 * VariablesManager once. EnsureLoaded is empty: calling it through Instance only forces that
 * initializer to run before the variables are used.
 */
using System.Reflection;
using CalroVex.CommonComponents.Variables;


namespace CalroVex.Mercury.General
{
    public sealed class MercuryVariablesLoader
    {
        private MercuryVariablesLoader()
        {
            var assembly = Assembly.GetExecutingAssembly();
            VariablesManager.Instance.LoadVariables("Variables.xml", "Mercury", assembly, GetType());
        }

        private static readonly MercuryVariablesLoader _instance = new MercuryVariablesLoader();
        public static MercuryVariablesLoader Instance => _instance;

        public void EnsureLoaded()
        {
        }
    }
}
