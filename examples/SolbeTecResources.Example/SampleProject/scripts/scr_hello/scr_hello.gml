function scr_hello() {
	show_debug_message("hello");
}
