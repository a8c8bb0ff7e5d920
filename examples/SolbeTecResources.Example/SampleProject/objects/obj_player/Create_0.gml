scr_hello();
