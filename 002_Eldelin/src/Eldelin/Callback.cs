namespace Eldelin
{
    public delegate void Callback<T>(T arg);
}
