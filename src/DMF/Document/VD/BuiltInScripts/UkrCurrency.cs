/*
 * Spells an amount in Ukrainian words. The rounded amount is split into whole hryvnias and a
 * fraction; the whole part is walked by thousand groups from trillions down, with Triad giving
 * each group's number words and Form its noun in the right grammatical number. With withKopecks,
 * the fraction is added as zero-padded digits with the kopeck noun. A minus sign becomes "мінус"
 * before the words.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DMF.Document.VD.BuiltInScripts
{
	/// <summary>
	/// Writes an amount in hryvnias in Ukrainian words, as on payment documents.
	/// </summary>
	public static class UkrCurrency
	{
		private static readonly string[] UnitsM = { "", "один", "два", "три", "чотири", "п'ять", "шість", "сім", "вісім", "дев'ять" };
		private static readonly string[] UnitsF = { "", "одна", "дві", "три", "чотири", "п'ять", "шість", "сім", "вісім", "дев'ять" };
		private static readonly string[] Teens = { "десять", "одинадцять", "дванадцять", "тринадцять", "чотирнадцять", "п'ятнадцять", "шістнадцять", "сімнадцять", "вісімнадцять", "дев'ятнадцять" };
		private static readonly string[] Tens = { "", "", "двадцять", "тридцять", "сорок", "п'ятдесят", "шістдесят", "сімдесят", "вісімдесят", "дев'яносто" };
		private static readonly string[] Hundreds = { "", "сто", "двісті", "триста", "чотириста", "п'ятсот", "шістсот", "сімсот", "вісімсот", "дев'ятсот" };
		// Forms for 1, 2-4 and 5+ of each group: feminine flag, then the three forms.
		private static readonly string[][] Groups =
		{
			new[] { "f", "гривня", "гривні", "гривень" },
			new[] { "f", "тисяча", "тисячі", "тисяч" },
			new[] { "m", "мільйон", "мільйони", "мільйонів" },
			new[] { "m", "мільярд", "мільярди", "мільярдів" },
			new[] { "m", "трильйон", "трильйони", "трильйонів" }
		};

		/// <summary>
		/// The amount in words with the hryvnia form; with withKopecks, followed by the fraction
		/// rounded to digits places ("05 копійок"). Only Ukrainian ("ua") words are known, so
		/// every lang gets them.
		/// </summary>
		public static string Str(double value, bool withKopecks, int digits, string lang)
		{
			bool negative = value < 0;
			// digits is clamped to 0..8 and halves round away from zero: 12.345 with 2 digits
			// becomes 12.35.
			decimal amount = Math.Round((decimal)Math.Abs(value), Math.Max(0, Math.Min(digits, 8)), MidpointRounding.AwayFromZero);
			long whole = (long)Math.Truncate(amount);
			var words = new List<string>();
			if (whole == 0)
			{
				// Zero is written as "нуль гривень", since the loop below would give no number
				// words.
				words.Add("нуль " + Groups[0][3]);
			}
			else
			{
				for (int g = Groups.Length - 1; g >= 0; g--)
				{
					// Group g is the three digits at 1000^g: for 2021, g=1 gives 2 and g=0 gives
					// 21.
					int part = (int)(whole / (long)Math.Pow(1000, g) % 1000);
					// Empty higher groups are skipped whole, but the hryvnia group always adds its
					// noun: 2000 gives "дві тисячі гривень", where Form(0) picks the many form.
					if (part == 0 && g > 0)
					{
						continue;
					}
					if (part > 0)
					{
						// The flag picks the feminine "одна"/"дві" for hryvnias and thousands.
						words.Add(Triad(part, Groups[g][0] == "f"));
					}
					words.Add(Form(part, Groups[g]));
				}
			}
			string result = (negative ? "мінус " : string.Empty) + string.Join(" ", words.FindAll(w => w.Length > 0));
			if (withKopecks && digits > 0)
			{
				// The fraction is scaled to digits places: 12.35 gives 35, "35 копійок"; 12.05
				// gives "05".
				long kop = (long)Math.Round((amount - whole) * (decimal)Math.Pow(10, digits));
				result += " " + kop.ToString(new string('0', digits), CultureInfo.InvariantCulture) + " " + Form((int)(kop % 1000), new[] { "f", "копійка", "копійки", "копійок" });
			}
			return result;
		}

		private static string Triad(int n, bool feminine)
		{
			// Hundreds[0] is empty for numbers below 100 and is filtered out at the join.
			var parts = new List<string> { Hundreds[n / 100] };
			int rest = n % 100;
			// 10 to 19 have their own words instead of a tens word plus a units word.
			if (rest >= 10 && rest < 20)
			{
				parts.Add(Teens[rest - 10]);
			}
			else
			{
				parts.Add(Tens[rest / 10]);
				parts.Add((feminine ? UnitsF : UnitsM)[rest % 10]);
			}
			return string.Join(" ", parts.FindAll(p => p.Length > 0));
		}

		private static string Form(int n, string[] forms)
		{
			int rest = n % 100;
			// 11 to 19 always take the many form; otherwise the last digit decides: 21 → "гривня",
			// 22 → "гривні", 25 → "гривень".
			if (rest >= 11 && rest <= 19)
			{
				return forms[3];
			}
			switch (rest % 10)
			{
				case 1:
					return forms[1];
				case 2:
				case 3:
				case 4:
					return forms[2];
				default:
					return forms[3];
			}
		}
	}
}
