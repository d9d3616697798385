/// <summary>
/// Swaps two variables of any type through references.
/// </summary>
public class Utility
{

    public static void Swap<QT>(ref QT t1, ref QT t2)
    {
        QT cache = t1; t1 = t2; t2 = cache;
    }
}
