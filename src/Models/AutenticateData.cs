namespace SyveRel.Models
{
    /// <summary>
    /// Resposta do login no ERP: o que o programa envia depois como Authorization-Token, User e App
    /// </summary>
    public class AutenticateData
    {
        public string Token { get; set; }
        public string User { get; set; }
        public string App { get; set; }
    }
}
