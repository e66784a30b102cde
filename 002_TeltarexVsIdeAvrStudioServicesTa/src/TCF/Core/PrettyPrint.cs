/*
 * Renders an object as readable text for debug output. The one-argument pp starts with the current
 * thread's name, or "tID:" and its managed id when the thread is unnamed, then the runtime type.
 * It then hands off to the recursive overload, which picks a format by type: string-keyed
 * dictionaries, strings and value types, XML nodes, arrays, and finally other classes by
 * reflecting over their fields. Any exception during rendering replaces the whole result with the
 * object's hash code.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core
{
    public class PrettyPrint
    {
        static Type str = typeof(string);
        static Type xml = typeof(XmlNode);

        public static string pp(object o)
        {
            if (o == null)
                return "null";
            else
            {

                StringBuilder sb = new StringBuilder();


                string tn = System.Threading.Thread.CurrentThread.Name;
                if (null == tn)
                    tn = "tID:" + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString();

                sb.Append(tn); sb.Append(o.GetType() + ": ");
                try
                {
                    pp(sb, o, 0);

                }
                catch (Exception)
                {
                    // A failure anywhere in the nested walk discards the partial text, and only
                    // the hash code string is returned.
                    return o.GetHashCode().ToString();
                }


                return sb.ToString();
            }
        }


        /// <summary>
        /// Expects a non-null o, since GetType is called at once; nested nulls are handled by the
        /// callers, pp(object) and the field loop. level only sets the tab indentation of class
        /// fields.
        /// </summary>
        public static void pp(StringBuilder sb, object o, int level)
        {
            Type t = o.GetType();
            // Exact type match, so subclasses of this dictionary fall through to the
            // field-reflection branch. Each value goes through pp(object), so it carries its own
            // thread and type prefix.
            if (t == typeof(Dictionary<string, object>))
            {
                Dictionary<string, object> l = (Dictionary<string, object>)o;
                sb.Append("{");
                foreach (KeyValuePair<string, object> kp in l)
                {
                    sb.AppendLine(kp.Key + "=" + pp(kp.Value));
                }
                sb.AppendLine("}");
            }
            else if (t == str || t.IsValueType)
            {
                sb.AppendLine(o.ToString());
            }
            else if (xml.IsInstanceOfType(o))
            {
                sb.AppendLine(((XmlNode)o).OuterXml);
            }
            else if (t.IsArray)
            {
                sb.Append("[");
                if (t == typeof(string[]))
                {
                    // String elements are joined with no separator and null entries add nothing,
                    // so {"a", null, "b"} prints as [ab].
                    foreach (string s in (string[])o)
                        sb.Append(s ?? "");
                }
                else if (t == typeof(int[]))
                {
                    foreach (int s in (int[])o)
                        sb.Append(s + " ");
                }
                else if (t == typeof(long[]))
                {
                    foreach (long s in (long[])o)
                        sb.Append(s + " ");
                }
                else if (t == typeof(ulong[]))
                {
                    foreach (ulong s in (ulong[])o)
                        sb.Append(s + " ");
                }
                else
                {
                    // Every other array type is treated as object[], and each element is rendered
                    // through pp(object) on its own line.
                    object[] coll = (object[])o;

                    foreach (object el in coll)
                    {
                        sb.AppendLine(pp(el));
                    }
                }
                sb.AppendLine("]");
            }
            else if (t.IsClass)
            {
                // Includes private instance fields, so a class prints its internal state; each
                // field line is indented one tab deeper than the enclosing braces.
                FieldInfo[] fi = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                sb.Append("{");
                foreach (FieldInfo f in fi)
                {
                    object fv = f.GetValue(o);
                    sb.Append('\t', level + 1).Append(f).Append(": ");
                    if (fv == null)
                    {
                        sb.AppendLine("null");
                    }
                    else
                    {
                        pp(sb, fv, level + 1);
                    }
                }
                sb.Append('\t', level).AppendLine("}");
            }
        }
    }
}
