// STAND-IN for the COM interop assembly of the order-entry host program, which can't be had here.
// It holds only the members that DOServer's OrderLog calls. With no host program running,
// cOrdersClass lists no orders.
using System.Collections;

namespace HOYALOG_API
{
    public enum OrderStatus
    {
        osIncomplete = 1,
        osNotSent = 2
    }

    public class cLens
    {
        public string LensCode = "";
        public string CoatCode = "";

        public string get_lensCode(ref short which)
        {
            return LensCode;
        }

        public string get_CoatCode(ref short which)
        {
            return CoatCode;
        }
    }

    public class cOrder
    {
        public string PatientName = "";
        public string Reference = "";
        public string CustomerCode = "";
        public int HoyaLogPageNumber;
        public cLens LeftLens = new cLens();
        public cLens RightLens = new cLens();
        public OrderStatus Status = OrderStatus.osIncomplete;
    }

    public interface cOrders : IEnumerable
    {
    }

    public class cOrdersClass : cOrders
    {
        public IEnumerator GetEnumerator()
        {
            return new cOrder[0].GetEnumerator();
        }
    }
}
