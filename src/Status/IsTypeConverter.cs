using System;
using System.Reflection;
using System.Globalization;
using System.Windows.Data;

namespace JottiQ.Status
{
	public class IsTypeConverter : IValueConverter
	{
		/// <summary>
		/// Matches interfaces by full type name string, e.g.
		/// "JottiQ.Status.IProgressStatusReporter", so the parameter must be the
		/// namespace-qualified name.
		/// </summary>
		private bool ImplementsInterface(Type t, string i)
		{
			TypeFilter TypeFilter = new TypeFilter(MyInterfaceFilter);
			String[] filterCriteria = new String[] { i };

			for (int c = 0; c < filterCriteria.Length; c++)
			{
				Type[] filteredInterfaces = t.FindInterfaces(TypeFilter, filterCriteria[c]);
				if (filteredInterfaces.Length > 0) return true;
			}

			return false;
		}

		private static bool MyInterfaceFilter(Type typeObj, Object criteriaObj)
		{
			if (typeObj.ToString() == criteriaObj.ToString())
				return true;
			else
				return false;
		}

		/// <summary>
		/// Returns true when the bound value's type implements the interface named by the converter
		/// parameter, and false for null.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return false;

			Type t = value.GetType();

			bool implements = ImplementsInterface(t, (String)parameter);

			return implements;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new InvalidOperationException("IsNullConverter can only be used OneWay.");
		}
	}
}
