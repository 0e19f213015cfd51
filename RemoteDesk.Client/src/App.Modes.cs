namespace RemoteDesk.Client
{
    /* How this process runs. */
    public partial class App
    {
        public static bool IsPortable => true; /* همیشه — هیچ بستهٔ نصبی منتشر نمی‌شود */

        /* عاملِ نشست (session agent): پروسهٔ دومِ داخل همین بسته که سرویسِ SYSTEM به
           حوزهٔ فعال اسپانِ می‌کند تا روی دسکتاپ‌های UAC و پنجره‌های با دسترسیِ بالاتر
           هم ورودی/تصویر داشته باشد. این نمونه فقط با پرچم --session-agent بالا می‌آید:
           بدونِ پنجره و tray، و کارش گوش‌دادن به مجرای نام‌دار است. */
        public static bool IsSessionAgent { get; private set; }

        /* حالتِ سرور (service host): پروسهٔ SYSTEM که تحتِ سرویسِ ویندوز اجرا می‌شود.
           این حالت هیچ پنجره‌ای نشان نمی‌دهد. */
        public static bool IsServiceHost { get; private set; }
    }
}
