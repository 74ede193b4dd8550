// Stand-in for Unity's WWWForm (not Unity): a URL-encoded body, or multipart/form-data once binary data is added.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class WWWForm
    {
        private readonly List<(string name, byte[] value, string fileName, string mimeType)> fields = new List<(string, byte[], string, string)>();
        private readonly string boundary = "----StandInFormBoundary" + Guid.NewGuid().ToString("N");
        private bool multipart;

        public void AddField(string fieldName, string value)
        {
            // A null value becomes an empty field here, unlike Unity, whose AddField throws on
            // null.
            fields.Add((fieldName, Encoding.UTF8.GetBytes(value ?? string.Empty), null, null));
        }

        public void AddBinaryData(string fieldName, byte[] contents, string fileName = null, string mimeType = null)
        {
            multipart = true;
            fields.Add((fieldName, contents ?? Array.Empty<byte>(), fileName ?? fieldName + ".dat", mimeType ?? "application/octet-stream"));
        }

        public Dictionary<string, string> headers => new Dictionary<string, string>
        {
            ["Content-Type"] = multipart ? "multipart/form-data; boundary=\"" + boundary + "\"" : "application/x-www-form-urlencoded"
        };

        public byte[] data
        {
            get
            {
                var body = new MemoryStream();
                if (!multipart)
                {
                    var pairs = new List<string>();
                    foreach (var field in fields)
                    {
                        pairs.Add(System.Web.HttpUtility.UrlEncode(field.name) + "=" + System.Web.HttpUtility.UrlEncode(field.value));
                    }

                    byte[] encoded = Encoding.ASCII.GetBytes(string.Join("&", pairs));
                    body.Write(encoded, 0, encoded.Length);
                    return body.ToArray();
                }

                foreach (var field in fields)
                {
                    string part = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field.name + "\"" +
                        (field.fileName != null ? "; filename=\"" + field.fileName + "\"\r\nContent-Type: " + field.mimeType : "\r\nContent-Type: text/plain; charset=utf-8") +
                        "\r\n\r\n";
                    byte[] head = Encoding.UTF8.GetBytes(part);
                    body.Write(head, 0, head.Length);
                    body.Write(field.value, 0, field.value.Length);
                    body.Write(Encoding.ASCII.GetBytes("\r\n"), 0, 2);
                }

                byte[] tail = Encoding.ASCII.GetBytes("--" + boundary + "--\r\n");
                body.Write(tail, 0, tail.Length);
                return body.ToArray();
            }
        }
    }
}
