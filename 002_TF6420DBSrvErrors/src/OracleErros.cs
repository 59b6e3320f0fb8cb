namespace TF6420DBSrv.Errors
{
    /// <summary>
    /// Holds no fields or behaviour; only a parameterless constructor exists.
    /// </summary>
    public class OracleErros
    {
        public OracleErros()
        {
        }
    }
}
