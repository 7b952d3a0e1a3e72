/*
 * Declares a generic delegate taking two arguments and returning nothing.
 */
namespace NVEngine
{
    public delegate void Action_<T1, T2>(T1 t1, T2 t2);
}
