namespace PRNServicio
{
    /// <summary>
    /// Los datos de la empresa que lee SQLFBClass.LeerParametros (los mismos campos que
    /// ParametersClass de DorriTix, que no se puede cargar sin WPF).
    /// </summary>
    public static class ParamClass
    {
        public static string StrMensaje = "";
        public static string Company;
        public static string PostCode;
        public static string Address;
        public static string CmpyPhone1;
        public static string CmpEmail;
        public static string nomlogo;
        public static bool LogPin;
        public static bool ImpriBarra;
        public static bool ImpriCocina;
    }
}
