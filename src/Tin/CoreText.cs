namespace MIVELIA.Tin {
    /// <summary>Cờ ngôn ngữ Việt/Anh dùng chung cho chương trình; <see cref="English"/> chọn ngôn ngữ.</summary>
    public static class CoreText {
        /// <summary>Chọn ngôn ngữ hiển thị (true: tiếng Anh).</summary>
        public static bool English { get; set; }
    }
}
