/*
 * Lists the supported mobile platforms, with None as the zero default.
 */
namespace BackendCustom {
    public enum OSPlatform {
        None = 0,
        Android = 1,
        iOS = 2,
    }
}
