/*
 * Holds a constant base address string for uploaded images.
 */
using UnityEngine;

namespace BackendCustom
{
    public class Key
    {
        public const string imageUrlPath = "http://upload-console.thebackend.io";
    }
}
