using System;
using System.Collections.Generic;
using System.Reflection;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers
{
    public static class ListMerger
    {
        public static List<T> MergeByProperty<T>(List<T> list1, List<T> list2, string propertyName)
        {
            // Get the PropertyInfo object for the specified property
            PropertyInfo propertyInfo = typeof(T).GetProperty(propertyName);

            if (propertyInfo == null)
                throw new ArgumentException($"Property '{propertyName}' not found on type '{typeof(T).Name}'");

            // Create a HashSet to keep track of unique property values
            HashSet<object> uniqueValues = new HashSet<object>();

            // Create a new list to store the merged objects
            List<T> mergedList = new List<T>();

            // Iterate through the first list and add unique objects to the merged list
            foreach (T item in list1)
            {
                object value = propertyInfo.GetValue(item, null);

                if (uniqueValues.Add(value))  // Add returns true if the value is added (i.e., not already present)
                    mergedList.Add(item);
            }

            // Iterate through the second list and add unique objects to the merged list
            foreach (T item in list2)
            {
                object value = propertyInfo.GetValue(item, null);

                if (uniqueValues.Add(value))  // Add returns true if the value is added (i.e., not already present)
                    mergedList.Add(item);
            }

            return mergedList;
        }
    }
}
