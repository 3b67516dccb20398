/*
 * Add takes a key and a value and does nothing with either.
 */
using UnityEngine;

public class Param
{
    public void Add(string key, object value)
    {
    }


}
