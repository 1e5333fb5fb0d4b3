using System;
using System.IO;
using System.Net;
using System.Text;

namespace ClienteMiderio
{
    class ClassHTTPpost
    {
        /// <summary>
        /// Posts the SOAP text to url as text/xml UTF-8 and returns the answer body. Any failure
        /// comes back as "ErrorHttpPost" followed by the reason, never as an exception.
        /// </summary>
        public static string HttpPost(string xml, string url)
        {
            try
            {
                byte[] datos = Encoding.UTF8.GetBytes(xml);
                HttpWebRequest pedido = (HttpWebRequest)WebRequest.Create(url);
                pedido.Method = "POST";
                pedido.ContentType = "text/xml; charset=utf-8";
                pedido.ContentLength = datos.Length;
                using (Stream cuerpo = pedido.GetRequestStream())
                {
                    cuerpo.Write(datos, 0, datos.Length);
                }
                using (WebResponse respuesta = pedido.GetResponse())
                using (StreamReader lector = new StreamReader(respuesta.GetResponseStream(), Encoding.UTF8))
                {
                    return lector.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                return "ErrorHttpPost" + e.Message;
            }
        }
    }
}
