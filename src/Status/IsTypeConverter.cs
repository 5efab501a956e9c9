/*
 * Converts a bound value to true or false, depending on whether its runtime type implements an
 * interface whose full name, as Type.ToString gives it, equals the string passed as the converter
 * parameter; a null value gives false, and converting back throws.
 */
using System;
using System.Reflection;
using System.Globalization;
using System.Windows.Data;

namespace JottiQ.Status
{
	public class IsTypeConverter : IValueConverter
	{
		private bool ImplementsInterface(Type t, string interfaceName)
		{
			TypeFilter typeFilter = new TypeFilter(InterfaceNameFilter);
			String[] filterCriteria = new String[] { interfaceName };

			for (int c = 0; c < filterCriteria.Length; c++)
			{
				Type[] filteredInterfaces = t.FindInterfaces(typeFilter, filterCriteria[c]);
				if (filteredInterfaces.Length > 0) return true;
			}

			return false;
		}

		/// <summary>
		/// Serves as the FindInterfaces filter; the match is exact and case-sensitive, so the
		/// parameter must be namespace-qualified, e.g. System.IDisposable.
		/// </summary>
		private static bool InterfaceNameFilter(Type typeObj, Object criteriaObj)
		{
			if (typeObj.ToString() == criteriaObj.ToString())
				return true;
			else
				return false;
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return false;

			Type t = value.GetType();

			return ImplementsInterface(t, (String)parameter);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new InvalidOperationException("IsTypeConverter can only be used OneWay.");
		}
	}
}
