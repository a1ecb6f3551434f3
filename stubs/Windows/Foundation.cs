// Stands in for Windows.Foundation (WinRT): async operations finished at once, Rect and Size.
using System;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started = 0,
        Completed = 1,
        Error = 3
    }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public delegate void AsyncActionCompletedHandler(IAsyncAction asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncInfo
    {
        AsyncStatus Status { get; }
    }

    public interface IAsyncOperation<TResult> : IAsyncInfo
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        TResult GetResults();
    }

    public interface IAsyncAction : IAsyncInfo
    {
        AsyncActionCompletedHandler Completed { get; set; }
        void GetResults();
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
    }

    public struct Size
    {
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }
        public double Height { get; }
    }

    internal static class Islem
    {
        public static IAsyncOperation<T> Calistir<T>(Func<T> islev)
        {
            var o = new Operasyon<T>();
            try
            {
                o.Sonuc = islev();
                o.Status = AsyncStatus.Completed;
            }
            catch (Exception e)
            {
                o.ErrorCode = e;
                o.Status = AsyncStatus.Error;
            }
            return o;
        }

        public static IAsyncAction Calistir(Action islev)
        {
            var e = Calistir<bool>(delegate { islev(); return true; });
            return new Eylem(e);
        }

        private sealed class Operasyon<T> : IAsyncOperation<T>
        {
            public T Sonuc;

            public AsyncStatus Status { get; set; }
            public Exception ErrorCode { get; set; }

            public AsyncOperationCompletedHandler<T> Completed
            {
                get { return null; }
                set { if (value != null) value(this, Status); }
            }

            public T GetResults()
            {
                if (Status == AsyncStatus.Error) throw ErrorCode;
                return Sonuc;
            }
        }

        private sealed class Eylem : IAsyncAction
        {
            private readonly IAsyncOperation<bool> ic;

            public Eylem(IAsyncOperation<bool> ic)
            {
                this.ic = ic;
            }

            public AsyncStatus Status { get { return ic.Status; } }

            public AsyncActionCompletedHandler Completed
            {
                get { return null; }
                set { if (value != null) value(this, Status); }
            }

            public void GetResults()
            {
                ic.GetResults();
            }
        }
    }
}
