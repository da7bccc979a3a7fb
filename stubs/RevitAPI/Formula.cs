// Part of the Revit API stand-in: Revit family formulas (numbers with an optional "mm" unit,
// parameter names, + - * /, comparisons, if/and/or/not). Values are in Revit's internal units, so a
// length is in feet; a yes/no parameter is 1 or 0.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    internal sealed class Formula
    {
        readonly string text; readonly Func<string, double> lookup; int at;
        Formula(string text, Func<string, double> lookup) { this.text = text; this.lookup = lookup; }

        public static double Evaluate(string text, Func<string, double> lookup)
        {
            var f = new Formula(text, lookup);
            double value = f.Comparison();
            f.Space();
            if (f.at != text.Length) throw new InvalidOperationException("Ongeldige formule: " + text);
            return value;
        }

        void Space() { while (at < text.Length && char.IsWhiteSpace(text[at])) at++; }
        bool Take(string token) { Space(); if (string.CompareOrdinal(text, at, token, 0, token.Length) != 0) return false; at += token.Length; return true; }

        double Comparison()
        {
            double left = Sum();
            foreach (var op in new[] { "<=", ">=", "<>", "<", ">", "=" })
                if (Take(op))
                {
                    double right = Sum();
                    bool result = op switch { "<=" => left <= right, ">=" => left >= right, "<>" => left != right, "<" => left < right, ">" => left > right, _ => left == right };
                    return result ? 1 : 0;
                }
            return left;
        }
        double Sum() { double v = Product(); while (true) { if (Take("+")) v += Product(); else if (Take("-")) v -= Product(); else return v; } }
        double Product() { double v = Unary(); while (true) { if (Take("*")) v *= Unary(); else if (Take("/")) v /= Unary(); else return v; } }
        double Unary() => Take("-") ? -Unary() : Primary();

        double Primary()
        {
            Space();
            if (Take("(")) { double v = Comparison(); Expect(")"); return v; }
            int start = at;
            if (at < text.Length && (char.IsDigit(text[at]) || text[at] == '.'))
            {
                while (at < text.Length && (char.IsDigit(text[at]) || text[at] == '.')) at++;
                double number = double.Parse(text.Substring(start, at - start), CultureInfo.InvariantCulture);
                int mark = at;
                Space();
                if (at + 2 <= text.Length && text.Substring(at, 2) == "mm" && (at + 2 == text.Length || !char.IsLetterOrDigit(text[at + 2]))) { at += 2; return number / 304.8; }
                at = mark;
                return number;
            }
            while (at < text.Length && (char.IsLetterOrDigit(text[at]) || text[at] == '_')) at++;
            if (at == start) throw new InvalidOperationException("Ongeldige formule: " + text);
            string name = text.Substring(start, at - start);
            if (!Take("(")) return lookup(name);
            var args = new List<double> { Comparison() };
            while (Take(",")) args.Add(Comparison());
            Expect(")");
            switch (name)
            {
                case "if": return args[0] != 0 ? args[1] : args[2];
                case "and": return args.TrueForAll(a => a != 0) ? 1 : 0;
                case "or": return args.Exists(a => a != 0) ? 1 : 0;
                case "not": return args[0] != 0 ? 0 : 1;
                default: throw new InvalidOperationException("Onbekende functie in formule: " + name);
            }
        }
        void Expect(string token) { if (!Take(token)) throw new InvalidOperationException("Ongeldige formule: " + text); }
    }
}
