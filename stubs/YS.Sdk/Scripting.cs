// Stand-in for the game-side SDK's script runtime (YS.Scripting): only the expression
// evaluator, over the few ${Me.*}/${Zone.*} members the tools ask for.
using System.Globalization;
using System.Text.RegularExpressions;
using YS.EQ2.Data;

namespace YS.Scripting
{
    public sealed class ScriptRuntime
    {
        public ScriptRuntime(IGameDataProvider data) { Evaluator = new ExpressionEvaluator(data); Objects = new ScriptObjects(Evaluator); }
        public ExpressionEvaluator Evaluator { get; }
        public ScriptObjects Objects { get; }
    }

    /// <summary>The script object table: a data sequence such as ${Me.Name} read through the evaluator.</summary>
    public sealed class ScriptObjects
    {
        private readonly ExpressionEvaluator _evaluator;
        public ScriptObjects(ExpressionEvaluator evaluator) { _evaluator = evaluator; }
        public string DataParse(string expr) => _evaluator.ExpandString(expr);
    }

    public sealed class ExpressionEvaluator
    {
        private static readonly Regex Member = new(@"\$\{([A-Za-z]+)\.([A-Za-z]+)\}", RegexOptions.CultureInvariant);
        private readonly IGameDataProvider _data;

        public ExpressionEvaluator(IGameDataProvider data) { _data = data; }

        /// <summary>Replaces each ${Object.Member}; an unknown one reads NULL.</summary>
        public string ExpandString(string text) => Member.Replace(text ?? "", m => Value(m.Groups[1].Value, m.Groups[2].Value) ?? "NULL");

        private string Value(string obj, string member)
        {
            static string B(bool b) => b ? "TRUE" : "FALSE";
            static string F(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
            if (obj == "Zone")
            {
                var z = _data.GetZone();
                return z == null ? null : member switch { "Name" => z.Name, "ShortName" => z.ShortName, _ => null };
            }
            if (obj != "Me") return null;
            var me = _data.GetCharacter();
            if (me == null) return null;
            return member switch
            {
                "Name" => me.Name, "Level" => me.Level.ToString(CultureInfo.InvariantCulture),
                "Health" => me.CurrentHealth.ToString(CultureInfo.InvariantCulture),
                "MaxHealth" => me.MaxHealth.ToString(CultureInfo.InvariantCulture),
                "X" => F(me.X), "Y" => F(me.Y), "Z" => F(me.Z),
                "IsDead" => B(me.IsDead), "InCombat" => B(me.InCombat),
                "Grouped" => B(false), "InRaid" => B(false),
                _ => null,
            };
        }
    }
}
