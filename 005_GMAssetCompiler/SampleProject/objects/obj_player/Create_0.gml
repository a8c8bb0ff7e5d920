lives = START_LIVES;
facing = Dir.Up;
score = add(1, 2);
show_debug_message(GREETING);
