del "%~dp0old.txt"
