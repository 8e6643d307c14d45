// Stand-in for AutoCAD: the API that the plug-in uses, and a host that loads it as NETLOAD does
// and runs the LISP calls and commands typed on standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Runtime
{
    public enum CommandFlags
    {
        Session
    }

    /// <summary>
    /// Members here are numbered 0 to 4, which Atom relies on when it indexes its array by
    /// TypeCode; AutoCAD's LispDataType uses codes in the 5000s instead.
    /// </summary>
    public enum LispDataType
    {
        Nil,
        Text,
        Int16,
        ListBegin,
        ListEnd
    }

    public class CommandMethodAttribute : Attribute
    {
        /// <summary>
        /// The flags argument is dropped here; AutoCAD's attribute keeps it in a Flags property.
        /// </summary>
        public CommandMethodAttribute(string globalName, CommandFlags flags) => GlobalName = globalName;

        public string GlobalName { get; }
    }

    public class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) => GlobalName = globalName;

        public string GlobalName { get; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct TypedValue
    {
        public TypedValue(int typeCode, object value = null)
        {
            TypeCode = typeCode;
            Value = value;
        }

        public int TypeCode { get; }

        public object Value { get; }
    }

    public class ResultBuffer
    {
        private List<TypedValue> m_values = new List<TypedValue>();

        public void Add(TypedValue value) => m_values.Add(value);

        public ResultBufferEnumerator GetEnumerator() => new ResultBufferEnumerator { m_values = m_values.GetEnumerator() };
    }

    public class ResultBufferEnumerator
    {
        internal List<TypedValue>.Enumerator m_values;

        public bool MoveNext() => m_values.MoveNext();

        public TypedValue Current => m_values.Current;
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        public void WriteMessage(string message) => Console.Write(message);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        /// <summary>
        /// Here a static Editor writes to standard output. AutoCAD has no such field; it gives each
        /// document its own Editor, which writes to that document's command line.
        /// </summary>
        public static Editor Editor = new Editor();

        public static void Main(string[] args)
        {
            // LISP-funktiot ja komennot nimillään, yksi olio luokkaa kohden
            Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
            Dictionary<Type, object> instances = new Dictionary<Type, object>();
            foreach (MethodInfo method in Assembly.LoadFrom(args[0]).GetTypes().SelectMany(type => type.GetMethods()))
            {
                LispFunctionAttribute function = method.GetCustomAttribute<LispFunctionAttribute>();
                CommandMethodAttribute command = method.GetCustomAttribute<CommandMethodAttribute>();
                if (function != null || command != null)
                {
                    methods[function != null ? function.GlobalName : command.GlobalName] = method;
                    if (!instances.ContainsKey(method.DeclaringType))
                        instances[method.DeclaringType] = Activator.CreateInstance(method.DeclaringType);
                }
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "")
                    continue;
                string[] tokens = Regex.Matches(line, "\"[^\"]*\"|[()]|[^\\s()\"]+").Cast<Match>().Select(m => m.Value).ToArray();
                bool isCall = tokens[0] == "(";
                MethodInfo method = methods[tokens[isCall ? 1 : 0]];

                ResultBuffer rb = new ResultBuffer();
                foreach (string token in tokens.Skip(2).Take(tokens.Length - 3))
                    rb.Add(token.StartsWith("\"") ? new TypedValue((int)LispDataType.Text, token.Trim('"')) :
                        token == "(" ? new TypedValue((int)LispDataType.ListBegin) : token == ")" ? new TypedValue((int)LispDataType.ListEnd) :
                        new TypedValue((int)LispDataType.Int16, short.Parse(token)));

                object result = method.Invoke(instances[method.DeclaringType], isCall ? new object[] { rb } : null);
                if (isCall)
                    Editor.WriteMessage(Print(result) + "\n");
            }
        }

        // Palautusarvo niin kuin AutoLISP sen tulostaa
        private static string Print(object result)
        {
            if (!(result is ResultBuffer))
                return result is TypedValue ? Atom((TypedValue)result) : result.ToString();

            string text = "";
            foreach (TypedValue item in (ResultBuffer)result)
                text += (text == "" || text.EndsWith("(") || Atom(item) == ")" ? "" : " ") + Atom(item);
            return text == "" ? "nil" : "(" + text + ")";
        }

        // LispDataType järjestyksessä Nil, Text, Int16, ListBegin, ListEnd
        private static string Atom(TypedValue item) => new[] { "nil", "\"" + item.Value + "\"", "" + item.Value, "(", ")" }[item.TypeCode];
    }
}
