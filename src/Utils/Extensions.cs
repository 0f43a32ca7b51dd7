using System.Globalization;
using System.Text.RegularExpressions;

namespace SyveRel.Utils
{
    public static class Extensions
    {
        /// <summary>
        /// Retira todas as tags XML do texto, deixando só o conteúdo
        /// </summary>
        public static string RemoveAllTags(this string texto)
        {
            return Regex.Replace(texto, "<[^>]*>", string.Empty);
        }

        /// <summary>
        /// Deixa apenas letras e números (retira pontos, barras, traços e espaços)
        /// </summary>
        public static string FormatSemCaracteres(this string texto)
        {
            return Regex.Replace(texto, "[^0-9A-Za-z]", string.Empty);
        }

        /// <summary>
        /// Número com duas casas decimais e ponto como separador, qualquer que seja a cultura
        /// </summary>
        public static string FormatNumber(this double valor)
        {
            return valor.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Completa o texto com o caractere informado até o tamanho pedido, à esquerda ou à direita
        /// </summary>
        public static string CompleteLength(this string texto, string caractere, int tamanho, bool aEsquerda)
        {
            return aEsquerda ? texto.PadLeft(tamanho, caractere[0]) : texto.PadRight(tamanho, caractere[0]);
        }
    }
}
