// Plain stand-in for the register vendor's managed SDK (Inpos.dll): only the members that the
// bridge calls. There is no device behind it: every call goes to the one simulated register in
// the native stand-in inposext.c, which the bridge also calls directly, so both see the same sale.
using System;
using System.Runtime.InteropServices;

namespace Inpos
{
    public enum InposExtError { Success, CommunicationError, EcrIsNotResponding, InvalidState, InvalidParameter, UndefinedSection }

    public enum InposEcrState { Unknown, Idle, NeedLogin, NeedZReport, SaleBegin, SaleCollect, AppInterface, AppResponseWaiting, Payment6, Payment8, CardCancelled, JournalFull }

    public enum InposEcrSaleState { None, CollectError }

    public enum Unit { Piece }

    public enum PaymentType { Cash, CreditCard, Other }

    public struct InposEcrSaleItem
    {
        public string name;
        public ulong unitPrice;
        public uint multiplier;
        public uint discountRate;
        public ulong discountAmount;
        public byte section;
        public Unit unit;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct InposEcrSaleTotals
    {
        public ulong totalAmount;
        public ulong amountToPay;
    }

    public static class InposExt
    {
        const string Lib = "inposext.dll";

        [DllImport(Lib)] static extern InposExtError inposext_initialize(string sicil);
        [DllImport(Lib)] static extern InposExtError inposext_set_active_device(string sicil);
        [DllImport(Lib)] static extern void inposext_close_all();
        [DllImport(Lib)] static extern InposExtError inposext_ecr_state(uint timeout, out InposEcrState state);
        [DllImport(Lib)] static extern InposExtError inposext_ecr_sale_state(uint timeout, out InposEcrState state, out InposEcrSaleState saleState);
        [DllImport(Lib)] static extern InposExtError inposext_login(uint timeout);
        [DllImport(Lib)] static extern InposExtError inposext_start_sale(uint timeout);
        [DllImport(Lib)] static extern InposExtError inposext_cancel_sale(uint timeout);
        [DllImport(Lib)] static extern InposExtError inposext_add_payment(PaymentType type, ulong amount);
        [DllImport(Lib)] static extern InposExtError inposext_end_sale(PaymentType type);
        [DllImport(Lib)] static extern InposExtError inposext_current_z(uint timeout, out uint no);
        [DllImport(Lib)] static extern InposExtError inposext_x_report();
        [DllImport(Lib)] static extern InposExtError inposext_z_report();
        [DllImport(Lib)] static extern IntPtr inposext_error_detail();

        // The ip, port and wait of a real connection mean nothing to the simulated register.
        public static InposExtError Initialize(int mode, string sicil, string ip, ushort port, int waitMs) { return inposext_initialize(sicil); }
        public static InposExtError SetActiveDevice(string sicil) { return inposext_set_active_device(sicil); }
        public static void CloseAll() { inposext_close_all(); }
        public static InposExtError EcrState(uint timeout, out InposEcrState state) { return inposext_ecr_state(timeout, out state); }
        public static InposExtError EcrSaleState(uint timeout, out InposEcrState state, out InposEcrSaleState saleState) { return inposext_ecr_sale_state(timeout, out state, out saleState); }
        public static InposExtError Login(uint timeout) { return inposext_login(timeout); }
        public static InposExtError StartSale(uint timeout) { return inposext_start_sale(timeout); }
        public static InposExtError CancelSale(uint timeout) { return inposext_cancel_sale(timeout); }
        public static InposExtError AddPayment(PaymentType type, ulong amount) { return inposext_add_payment(type, amount); }
        public static InposExtError EndSale(PaymentType type) { return inposext_end_sale(type); }
        public static InposExtError CurrentZ(uint timeout, out uint no) { return inposext_current_z(timeout, out no); }
        public static InposExtError XReport() { return inposext_x_report(); }
        public static InposExtError ZReport() { return inposext_z_report(); }
        public static string ErrorDetail() { return Marshal.PtrToStringAnsi(inposext_error_detail()); }
    }
}
