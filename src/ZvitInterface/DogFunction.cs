namespace ZvitInterface
{
	/// <summary>Predicates over form codes of contracts (primary RTF documents) and invoices.</summary>
	public static class DogFunction
	{
		/// <summary>A contract or other primary RTF document (form code 0), or a tax invoice form.</summary>
		public static bool IsNaklDogForm(long formCode)
		{
			return formCode == 0 || NaklFunction.IsNaklForm(formCode);
		}
	}
}
